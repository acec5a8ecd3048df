using EVMENIX.Civil3D.Common.Contracts;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A layer category as the web UI sends it: a display name, the key the plug-in stores the
    /// category's layers under, and whether the category must be filled.
    /// </summary>
    public class LayerType : ILayerType
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool Mandatory { get; set; }
    }
}
