namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// A position in a segment model sent by the web UI (for example an arc centre).
    /// </summary>
    public class Position3D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
