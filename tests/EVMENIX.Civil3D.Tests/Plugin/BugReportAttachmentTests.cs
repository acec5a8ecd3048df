/*
 * Adds a drawing saved into a temporary folder, builds the bug report payload, and checks that the
 * file's exact bytes are embedded as Base64 under its file name. It then adds a second saved
 * drawing, grows its file to one byte past the limit, and checks that the payload has no dwg entry
 * while the diagnostics give the reason. The folder is deleted even when an assertion fails.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// The bug report attaches the active drawing's saved file when it is under the 40 MiB upload
/// limit, and leaves out a larger one, saying why.
/// </summary>
[Collection(StandInHostCollection.Name)]
public class BugReportAttachmentTests
{
    /// <summary>
    /// 40 × 1024 × 1024 = 41,943,040 bytes, so the oversized file is 41,943,041 bytes.
    /// </summary>
    private const long UploadLimit = 40L * 1024 * 1024;

    [Fact]
    public void TheSavedDrawingIsAttachedUnderTheUploadLimitAndLeftOutWithTheReasonOverIt()
    {
        string folder = Directory.CreateTempSubdirectory("evmenix-bugreport-").FullName;
        try
        {
            string small = Path.Combine(folder, "site.dwg");
            Application.DocumentManager.Add(SavedDrawing(small));
            JObject payload = BugReportViewModel.BuildAttachmentPayload(out string[] diagnostics);

            Assert.Equal("site.dwg", (string?)payload["attachments"]?["dwg"]?["fileName"]);
            Assert.Equal(File.ReadAllBytes(small), Convert.FromBase64String((string)payload["attachments"]!["dwg"]!["base64"]!));
            Assert.Contains("DWG: embedded in payload", diagnostics);

            string large = Path.Combine(folder, "large-site.dwg");
            Application.DocumentManager.Add(SavedDrawing(large));
            using (var file = new FileStream(large, FileMode.Open, FileAccess.Write))
            {
                // SetLength grows the file without writing content; a one-byte excess is the
                // smallest size that must be left out.
                file.SetLength(UploadLimit + 1);
            }

            payload = BugReportViewModel.BuildAttachmentPayload(out diagnostics);

            Assert.Null(payload["attachments"]?["dwg"]);
            Assert.Contains($"DWG: exceeds MaxAutoAttachBytes ({UploadLimit}), skip", diagnostics);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private static Database SavedDrawing(string path)
    {
        var database = new Database();
        // SaveAs writes a real file, so the drawing has a saved path on disk for the payload to
        // read.
        database.SaveAs(path, DwgVersion.Current);
        return database;
    }
}
