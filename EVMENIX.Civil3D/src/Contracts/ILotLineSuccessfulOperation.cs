/*
 * Describes one successful lot-line operation for COM callers through a dual interface, which
 * supports both vtable and IDispatch binding.
 */
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Contracts
{
    [Guid("01D0C1DD-04F1-4A49-A61E-A57DB46C9FED")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILotLineSuccessfulOperation
    {
        string LineId { get; set; }
        string FlagId { get; set; }
        string Description { get; set; }
        bool Resolved { get; set; }
        string IssueId { get; set; }
    }
}
