using System;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// One file offered to the hosted bug-report page: inline as Base64 when small, otherwise by its
/// local path (which the attachments host swaps for an opaque id before the page sees it).
/// </summary>
public sealed class DesktopHostAttachmentPayload
{
    public string FileName { get; set; }

    public string MimeType { get; set; }

    public string Base64 { get; set; }

    public string LocalPath { get; set; }

    public long? FileSizeBytes { get; set; }

    public DateTime? LastWriteUtc { get; set; }

    /// <summary>
    /// Lower-case hex SHA-256 of the file's content; empty when it could not be read.
    /// </summary>
    public string Sha256 { get; set; }

    /// <summary>
    /// The report cannot be sent without it.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// Ticked when the page opens.
    /// </summary>
    public bool SelectedByDefault { get; set; }
}
