using Dtos;


namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Plain serializable representation of a parcel boundary point (X/Y/Z) used in the
    /// block-lot snapshot.
    /// </summary>
    public sealed class BoundaryPointSnapshot
    {
        /// <summary>
        /// The coordinates are plain doubles with no units or rounding applied.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
