namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A 3D point used by the lot label code for outlines and centroids.
    /// </summary>
    public class Point3dDto
    {
        public Point3dDto(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }
}
