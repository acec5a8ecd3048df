using System.Collections.Generic;
using EVMENIX.Civil3D.Common;

namespace EVMENIX.Civil3D.Contracts
{
    /// <summary>
    /// Draws walls into the drawing inside a begin/commit/rollback scope.
    /// </summary>
    public interface IAcadWallRenderer
    {
        /// <summary>
        /// Every Begin must end with exactly one Commit or Rollback.
        /// </summary>
        void Begin(string name);

        /// <summary>
        /// bow and tow are passed through as given; labelTypes defaults to All.
        /// </summary>
        void RenderWall(List<List<double>> points, string wallType, double bow, double tow, string name,
            WallLabelDomain domain, WallLabelTypes labelTypes = WallLabelTypes.All);

        void Commit();

        void Rollback();
    }
}
