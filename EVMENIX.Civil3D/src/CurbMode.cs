using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Concurrent;

/// <summary>Selects how cut/fill samples are classified into stats buckets.</summary>
internal enum CurbMode
{
    /// <summary>
    /// Entities is the default value (0) for this enum.
    /// </summary>
    Entities = 0,

    LegacyPoints = 1,

    RoadBoundarySegments = 2
}
