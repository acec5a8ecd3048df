using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Reads the surface selection that was recorded in the export metadata.
    /// </summary>
    public interface IJsonMetadataReader
    {
        /// <summary>
        /// Returns the handles of the surfaces selected by the user.
        /// </summary>
        IReadOnlyList<CadEntityHandle> GetSelectedSurfaceObjectIds();
    }
}
