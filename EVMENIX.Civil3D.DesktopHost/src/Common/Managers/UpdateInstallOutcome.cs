/*
 * Enumerates the possible results of an attempt to install an update.
 */
namespace EVMENIX.Civil3D.Common.Managers;

public enum UpdateInstallOutcome
{
    Succeeded,
    NoUpdateIdentity,
    AlreadyScheduled,
    Superseded,
    ArtifactMissing,
    NotPrepared
}
