using System.Collections.Generic;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// A warning or error about an attachment for the hosted bug-report page: a message code the page
/// translates, and its parameters.
/// </summary>
public sealed class DesktopHostAttachmentMessagePayload
{
    public const string UnavailableCode = "attachment_unavailable";

    public string Code { get; set; }

    public IDictionary<string, string> Parameters { get; set; }

    /// <summary>
    /// The named file could not be attached.
    /// </summary>
    public static DesktopHostAttachmentMessagePayload Unavailable(string fileName)
    {
        return new DesktopHostAttachmentMessagePayload
        {
            Code = UnavailableCode,
            Parameters = new Dictionary<string, string>
            {
                ["fileName"] = fileName ?? string.Empty
            }
        };
    }
}
