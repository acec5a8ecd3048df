using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Where a lot label goes (the centroid of the lot's setback outline, at pad elevation) and
    /// what it says.
    /// </summary>
    public sealed class LotLabelPlan
    {
        public LotLabelPlan(Point3dDto location, string contents)
        {
            Location = location;
            Contents = contents;
        }

        public Point3dDto Location { get; }

        public string Contents { get; }
    }
}
