/*
 * Turns each outcome of preparing or installing an update into the sentence shown to the user.
 * Every member of the enum has its own message. Any other value, such as a number cast to the
 * enum, still yields a message that names the raw value.
 */
namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Readable messages for the outcomes of preparing and installing an update.
    /// </summary>
    public static class UpdateInstallOutcomes
    {
        public static string Describe(UpdateInstallOutcome outcome)
        {
            switch (outcome)
            {
                case UpdateInstallOutcome.Succeeded:
                    return "The update was prepared and its installation scheduled.";
                case UpdateInstallOutcome.NoUpdateIdentity:
                    return "No update was found to install; check for updates first.";
                case UpdateInstallOutcome.AlreadyScheduled:
                    return "An update is already scheduled to install when Civil 3D closes.";
                case UpdateInstallOutcome.Superseded:
                    return "A newer update was found since this one was offered; check for updates again.";
                case UpdateInstallOutcome.ArtifactMissing:
                    return "The update's installer could not be downloaded or did not match the published one.";
                case UpdateInstallOutcome.NotPrepared:
                    return "The update was not prepared, so nothing was scheduled.";
                default:
                    // Concatenation formats the enum value by its name, or by its number when no
                    // member has that value, so an unknown outcome never throws.
                    return "Unknown update outcome: " + outcome + ".";
            }
        }
    }
}
