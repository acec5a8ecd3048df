/*
 * Answers requests from the testing-files page and returns a JObject for each. BuildContextPayload
 * reports the installed Civil 3D releases, the release that opened the page, the enrolled worker
 * id and whether downloads are possible. EnrollAutomationWorker passes a worker id and token to
 * the automation worker. DownloadAndLaunchAsync fetches a drawing and opens it. Installations come
 * from machine-wide uninstall entries in the registry, filtered by ToInstallations. The same
 * origin list from ResolveAllowedOrigins decides both the page's canDownload flag and whether
 * ResolveDownloadUri accepts each download address. Every failure reply has status "error" and a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Auth;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Environments;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// The testing-files page's link to this computer: tells the page which Civil 3D releases are
/// installed and which one asked for the page, enrols the companion as an automation worker, and
/// downloads a testing drawing to open it in Civil 3D. Drawings are downloaded only from the
/// configured web UI or API address (EnvironmentManager); with neither set nothing is downloaded.
/// </summary>
internal sealed class DesktopTestingFilesBridge
{
    /// <summary>
    /// Matches display names that begin with "Autodesk Civil 3D 2024" or "Autodesk AutoCAD Civil 3D
    /// 2024", in any letter case, and captures the four digits as year. There is no end anchor, so
    /// text after the year is allowed.
    /// </summary>
    private static readonly Regex Civil3DDisplayName = new(@"^Autodesk (AutoCAD )?Civil 3D (?<year>\d{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Release that opened the page, or null. It is reported to the page and is the default release
    /// when a download names none.
    /// </summary>
    private readonly int? _currentCivilYear;
    /// <summary>
    /// Null when this companion has no automation worker. Enrolment then answers with an error, and
    /// the context reports a null worker id.
    /// </summary>
    private readonly IDesktopAutomationWorker? _automationWorker;

    internal DesktopTestingFilesBridge(int? currentCivilYear, IDesktopAutomationWorker? automationWorker)
    {
        _currentCivilYear = currentCivilYear;
        _automationWorker = automationWorker;
    }

    /// <summary>
    /// Rescans the registry on every call, so an install or removal shows on the next request.
    /// canDownload is true when at least one configured address yields an http or https origin, the
    /// same test every download must pass. A missing year or blank worker id is sent as JSON null
    /// rather than left out.
    /// </summary>
    internal JObject BuildContextPayload()
    {
        var installations = FindCivil3DInstallations();
        return new JObject
        {
            ["source"] = "desktop_host",
            ["pluginVersion"] = EnvironmentManager.Instance.Version,
            ["currentCivilYear"] = _currentCivilYear.HasValue ? _currentCivilYear.Value : null,
            ["installedCivil3D"] = new JArray(installations.Select(installation => new JObject
            {
                ["year"] = installation.Year,
                ["label"] = installation.Label
            })),
            ["automationWorkerId"] = string.IsNullOrWhiteSpace(_automationWorker?.WorkerId) ? null : _automationWorker!.WorkerId,
            ["canDownload"] = ResolveAllowedOrigins().Count > 0
        };
    }

    /// <summary>
    /// Reads "workerId" and "token" from the page's payload.
    /// </summary>
    internal JObject EnrollAutomationWorker(JObject? payload)
    {
        if (_automationWorker == null)
        {
            return Error("Automation workers are not available in this companion.");
        }

        // Each field is looked up under several spellings, camelCase first. The first one that is
        // present and not blank wins.
        var workerId = ReadString(payload, "workerId", "worker_id");
        var token = ReadString(payload, "token", "workerToken", "worker_token");
        if (string.IsNullOrWhiteSpace(workerId) || string.IsNullOrWhiteSpace(token))
        {
            return Error("The enrolment needs a worker id and a token.");
        }

        // An ArgumentException from Enroll becomes an error reply carrying its message. Any other
        // exception reaches the caller.
        try
        {
            _automationWorker.Enroll(workerId!, token!);
            // The worker id in the reply is read back from the worker after enrolment, not echoed
            // from the payload.
            return new JObject
            {
                ["status"] = "enrolled",
                ["workerId"] = _automationWorker.WorkerId
            };
        }
        catch (ArgumentException ex)
        {
            return Error(ex.Message);
        }
    }

    /// <summary>
    /// Downloads the drawing named by "downloadUrl" (absolute, or relative to the API address)
    /// and "fileName", then opens it in the Civil 3D release "civilYear" (default: the one that
    /// opened the page; else the newest installed), or with the program Windows associates with
    /// it when that release is not installed.
    /// </summary>
    internal async Task<JObject> DownloadAndLaunchAsync(JObject? payload)
    {
        // "url" is accepted as a third spelling after the camelCase and snake_case names.
        var rawUrl = ReadString(payload, "downloadUrl", "download_url", "url");
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return Error("The request names no file to download.");
        }

        // Checked before anything is written to disk. A relative path is resolved against the API
        // address, and any address whose origin is not configured gives null.
        var downloadUri = ResolveDownloadUri(rawUrl!, ResolveAllowedOrigins(), EnvironmentManager.Instance.GetApiUrl());
        if (downloadUri == null)
        {
            return Error("The file is not offered by the configured LORDETEC address.");
        }

        // An explicit fileName wins; otherwise the last segment of the URL path is used, so
        // ".../files/site.dwg" gives "site.dwg". Either way SanitizeFileName strips directory
        // parts and invalid characters.
        var fileName = SanitizeFileName(ReadString(payload, "fileName", "file_name") ?? Path.GetFileName(downloadUri.LocalPath));
        // The TestingFiles folder sits in the parent of the crash-bundles folder, beside it.
        var targetDirectory = Path.Combine(Path.GetDirectoryName(DesktopHostPaths.GetCrashBundlesDirectoryPath())!, "TestingFiles");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(targetDirectory);
        var targetPath = DesktopHostPaths.CombineUnder(targetDirectory, fileName);

        // A new client is created for each download, with a ten-minute timeout.
        using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUri))
        {
            // The stored sign-in token, when there is one, goes out as a Bearer header, and only
            // to an address already accepted by ResolveDownloadUri. Without a token the request is
            // sent anonymously.
            var token = AuthTokenStore.LoadToken();
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
            // memory first.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A non-success status returns before any file is created, so an earlier copy at
            // targetPath is left as it was.
            if (!response.IsSuccessStatusCode)
            {
                return Error("The download failed with status " + (int)response.StatusCode + ".");
            }

            // The body goes to a side file and is moved over the target only after the copy has
            // completed. A failed or partial transfer therefore never leaves a truncated drawing
            // at targetPath.
            var temporaryPath = targetPath + ".download";
            try
            {
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await source.CopyToAsync(target).ConfigureAwait(false);
                }

                // overwrite replaces a drawing of the same name from an earlier download.
                File.Move(temporaryPath, targetPath, overwrite: true);
            }
            finally
            {
                // After a successful move the side file no longer exists. It is deleted here only
                // when the copy or move failed, and that exception still propagates.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
        }

        // A civilYear in the payload overrides the release that opened the page. A missing or
        // non-numeric value counts as absent.
        var requestedYear = ReadInt(payload, "civilYear", "civil_year") ?? _currentCivilYear;
        // Example: with 2025 and 2024 installed, a request for 2024 gives 2024, while a request
        // for 2023 gives 2025, the newest.
        var installation = SelectInstallation(FindCivil3DInstallations(), requestedYear);
        // The chosen acad.exe is started directly, with the quoted drawing path and /product C3D
        // as arguments. When no startable release is found, the shell opens the drawing with its
        // associated program.
        if (installation?.AcadPath != null)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = installation.AcadPath,
                Arguments = "\"" + targetPath + "\" /product C3D",
                UseShellExecute = false
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = targetPath,
                UseShellExecute = true
            });
        }

        WebView2InitLogger.Instance.LogMessage(
            "[DesktopHost][TestingFiles] Opened " + fileName + " in " + (installation?.Label ?? "the associated program"));
        // civilYear is null when the drawing went to the associated program instead of Civil 3D.
        return new JObject
        {
            ["status"] = "launched",
            ["fileName"] = fileName,
            ["civilYear"] = installation != null ? installation.Year : null
        };
    }

    /// <summary>
    /// Scheme, host and port of the configured web UI and API addresses.
    /// </summary>
    internal static IReadOnlyList<string> ResolveAllowedOrigins()
    {
        // A missing, relative or non-http address drops out. A web UI and an API address that
        // differ only in path, letter case or an explicit default port collapse into a single
        // origin.
        return new[] { EnvironmentManager.Instance.GetUrl(), EnvironmentManager.Instance.GetApiUrl() }
            .Select(TryGetOrigin)
            .Where(origin => origin != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()!;
    }

    /// <summary>
    /// The absolute download address when it lies on one of the allowed origins; a relative one
    /// is taken against the API address. Null otherwise.
    /// </summary>
    internal static Uri? ResolveDownloadUri(string rawUrl, IReadOnlyCollection<string> allowedOrigins, string? apiBaseUrl)
    {
        // With no configured origin nothing is allowed, whatever the URL is.
        if (allowedOrigins == null || allowedOrigins.Count == 0 || string.IsNullOrWhiteSpace(rawUrl))
        {
            return null;
        }

        // A string that is not an absolute URL, or that parses as a file URI (a local path), is
        // treated as a path relative to the API address.
        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri) || uri.IsFile)
        {
            // The base gets exactly one trailing slash and the relative part loses its leading
            // slashes, so the API path is kept. For example, base path /api plus "/files/7" gives
            // /api/files/7 rather than replacing /api.
            if (string.IsNullOrWhiteSpace(apiBaseUrl)
                || !Uri.TryCreate(apiBaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
                || !Uri.TryCreate(baseUri, rawUrl.Trim().TrimStart('/'), out uri))
            {
                return null;
            }
        }

        // The resolved address's origin must equal an allowed one, ignoring letter case, and http
        // and https count as different origins. A relative URL still fails when the API address
        // itself yields no allowed origin.
        var origin = TryGetOrigin(uri.AbsoluteUri);
        return origin != null && allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase) ? uri : null;
    }

    /// <summary>
    /// The requested release when installed, else the newest installed one; null when none is.
    /// </summary>
    internal static Civil3DInstallation? SelectInstallation(IReadOnlyList<Civil3DInstallation> installations, int? requestedYear)
    {
        // Entries without an acad.exe path are dropped first. Neither the requested pick nor the
        // newest-release fallback can then be one that cannot be started.
        var usable = (installations ?? Array.Empty<Civil3DInstallation>())
            .Where(installation => !string.IsNullOrWhiteSpace(installation.AcadPath))
            .ToList();
        // Example: with usable 2025 and 2024, a request for 2024 gives 2024, while 2023 or null
        // gives 2025. An empty or null list gives null.
        return usable.FirstOrDefault(installation => requestedYear.HasValue && installation.Year == requestedYear.Value)
            ?? usable.OrderByDescending(installation => installation.Year).FirstOrDefault();
    }

    /// <summary>
    /// Turns uninstall entries into installations: "Autodesk Civil 3D 2024" (or "Autodesk AutoCAD
    /// Civil 3D ...") with an install folder holding acad.exe. One per year.
    /// </summary>
    internal static IReadOnlyList<Civil3DInstallation> ToInstallations(IEnumerable<Civil3DRegistryRecord> records, Func<string, bool> fileExists)
    {
        // Keyed by year. The first record for a year whose acad.exe exists wins and later ones are
        // skipped, but a record whose acad.exe is missing does not block a later record of the
        // same year.
        var installations = new Dictionary<int, Civil3DInstallation>();
        foreach (var record in records ?? Enumerable.Empty<Civil3DRegistryRecord>())
        {
            // Null records and records with no display name match nothing and are skipped, as are
            // records with no install folder.
            var match = Civil3DDisplayName.Match(record?.DisplayName ?? string.Empty);
            if (!match.Success || string.IsNullOrWhiteSpace(record!.InstallLocation))
            {
                continue;
            }

            // The regex guarantees exactly four digits, so this parse always succeeds.
            var year = int.Parse(match.Groups["year"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Whitespace and surrounding quotes are removed from the install folder before
            // acad.exe is appended.
            var acadPath = Path.Combine(record.InstallLocation.Trim().Trim('"'), "acad.exe");
            // fileExists is supplied by the caller; FindCivil3DInstallations passes File.Exists.
            if (installations.ContainsKey(year) || !fileExists(acadPath))
            {
                continue;
            }

            installations[year] = new Civil3DInstallation
            {
                Year = year,
                Label = "Civil 3D " + year,
                AcadPath = acadPath
            };
        }

        // Newest release first.
        return installations.Values.OrderByDescending(installation => installation.Year).ToList();
    }

    private static IReadOnlyList<Civil3DInstallation> FindCivil3DInstallations()
    {
        // Hosts other than Windows report no installations.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<Civil3DInstallation>();
        }

        // Every uninstall entry is collected, Civil 3D or not; ToInstallations does the filtering.
        var records = new List<Civil3DRegistryRecord>();
        try
        {
            // Only the machine-wide uninstall key is read, so per-user uninstall entries are not
            // seen.
            using var uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            // A missing key yields no entries.
            foreach (var name in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var entry = uninstall!.OpenSubKey(name);
                records.Add(new Civil3DRegistryRecord
                {
                    DisplayName = entry?.GetValue("DisplayName") as string,
                    InstallLocation = entry?.GetValue("InstallLocation") as string
                });
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A denied or failing registry read is logged, and the entries collected before it are
            // still used.
            WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestingFiles] Could not read installed programs", ex);
        }

        return ToInstallations(records, File.Exists);
    }

    private static string? TryGetOrigin(string? url)
    {
        // Only absolute http and https URLs produce an origin; anything else gives null.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        // Scheme and host are lowercased, and the port is written only when it differs from the
        // scheme's default. An https address with :443 and one with no port therefore compare
        // equal.
        return uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port);
    }

    private static string SanitizeFileName(string? fileName)
    {
        // GetFileName drops any directory part that the platform recognises.
        var name = Path.GetFileName(fileName ?? string.Empty);
        var invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in file names and both slash kinds are removed, then surrounding
        // whitespace and leading dots. For example, "..site.dwg" becomes "site.dwg".
        name = new string(name.Where(ch => Array.IndexOf(invalid, ch) < 0 && ch != '\\' && ch != '/').ToArray()).Trim().TrimStart('.');
        // When nothing is left, the name falls back to testing-file.dwg.
        return string.IsNullOrWhiteSpace(name) ? "testing-file.dwg" : name;
    }

    private static string? ReadString(JObject? payload, params string[] names)
    {
        // Returns the first name whose value is present, not JSON null and not blank, trimmed.
        // Non-string tokens are read through ToString, so the number 2024 comes back as "2024".
        foreach (var name in names)
        {
            var token = payload?[name];
            if (token != null && token.Type != JTokenType.Null && !string.IsNullOrWhiteSpace(token.ToString()))
            {
                return token.ToString().Trim();
            }
        }

        return null;
    }

    private static int? ReadInt(JObject? payload, params string[] names)
    {
        var text = ReadString(payload, names);
        // Example: 2024 or " 2024 " gives 2024, while "2024a" or a missing field gives null.
        return int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Shape of every failure reply: status "error" plus a message for the page.
    /// </summary>
    private static JObject Error(string message)
    {
        return new JObject
        {
            ["status"] = "error",
            ["message"] = message
        };
    }
}
