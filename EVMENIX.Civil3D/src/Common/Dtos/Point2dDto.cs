namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A plan point of a ring handed between the surface code and its ring sources.
    /// </summary>
    public class Point2dDto
    {
        public double X { get; set; }

        public double Y { get; set; }
    }
}
