namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Plain plan (X, Y) point of the project's geometry model, used as a key for plan lookups
    /// together with a tolerance comparer.
    /// </summary>
    public class Point2dWrapper
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point2dWrapper()
        {
        }

        public Point2dWrapper(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Coordinates as "(X, Y)".
        /// </summary>
        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }
}
