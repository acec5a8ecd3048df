using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Frontend
{
    /// <summary>
    /// One group of the web UI's curve-layer selection: the drawing layers chosen for one layer
    /// category.
    /// </summary>
    public class Layers : ILayers
    {
        public List<string> LayerNames { get; set; } = new List<string>();

        public LayerType LayerType { get; set; }
    }
}
