namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A point of a wall geometry sent by the web UI.
    /// </summary>
    public class Point3D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
