/*
 * Describes one web-hosted modal by route path, display name, dimensions and open flag; Url and
 * ViewModel can be set only within the assembly.
 */
using EVMENIX.Civil3D.Common.Frontend;
using EVMENIX.Civil3D.Common.MVVM.Views;

namespace EVMENIX.Civil3D.Common.Managers
{
    public class Modal
    {
        public bool IsOpen { get; set; } = true;
        public string? Path { get; set; }
        public string? Name { get; set; }
        public ModalDimensions? Dimensions { get; set; }
        public string? Url { get; internal set; }
        public ViewModelBase? ViewModel { get; internal set; }
    }
}
