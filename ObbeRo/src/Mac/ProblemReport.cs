using Newtonsoft.Json.Linq;
using ObbeRo.Core.Printing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace ObbeRo.Mac;

// Fire-and-forget on purpose: reporting must never be what breaks the printing the sender is
// trying to get on with.
internal static class ProblemReport
{
    private const string Endpoint = "https://api.service.example/logs";

    private const int MaxDescription = 2000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // Production sends at once; a development build keeps only the local diagnostic.
    public static void Send(string what, string message)
    {
        ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | {what} | {message}");
        if (!App.IsSignedForRelease)
        {
            return;
        }

        _ = Post(what, message);
    }

    /// <summary>Kept where the next process can read it; it is sent along with the next crash
    /// report.</summary>
    public static void NoteUnhandled(object? error)
    {
        try
        {
            string detail = error?.ToString() ?? "an unknown error";
            ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | unhandled | {detail}");
            Directory.CreateDirectory(MacPaths.Support);
            File.WriteAllText(LastUnhandledFile, detail);
        }
        catch (Exception)
        {
            // Writing a diagnostic must never take the process down with it.
        }
    }

    private static string LastUnhandledFile => Path.Combine(MacPaths.Support, "last-unhandled-error.txt");

    /// <summary>Crash reports are written after a process dies. This looks back as far as the last
    /// run, and never re-reports one it has already sent: that would bury a crash under old
    /// ones.</summary>
    public static void SendCrashesSinceLastLaunch()
    {
        try
        {
            DateTime since = MacSettings.CrashesReportedUntil ?? DateTime.UtcNow;
            MacSettings.CrashesReportedUntil = DateTime.UtcNow;

            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "DiagnosticReports");
            if (!Directory.Exists(folder))
            {
                return;
            }

            // At most the three newest reports are sent, newest first.
            IEnumerable<FileInfo> reports = new DirectoryInfo(folder)
                .GetFiles("ObbeRo-*.ips")
                .Where(file => file.LastWriteTimeUtc > since)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Take(3);

            string? notice = File.Exists(LastUnhandledFile) ? File.ReadAllText(LastUnhandledFile) : null;

            foreach (FileInfo crash in reports)
            {
                string summary;
                try
                {
                    summary = Summarise(crash);
                }
                catch (Exception error)
                {
                    // A truncated report still tells of a crash, and the ones after it are still sent.
                    summary = $"{crash.Name}: {error.Message}";
                }

                Send("crash", notice is null ? summary : $"{summary}\n{notice}");
                notice = null;
            }

            // A notice with no crash report to ride along with waits for the next one.
            if (notice is null)
            {
                File.Delete(LastUnhandledFile);
            }
        }
        catch (Exception error)
        {
            ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | crash reports | {error.Message}");
        }
    }

    /// <summary>A crash report is two JSON documents: one line of metadata, then the diagnosis.</summary>
    private static string Summarise(FileInfo crash)
    {
        string[] parts = File.ReadAllText(crash.FullName).Split('\n', 2);
        JObject header = JObject.Parse(parts[0]);
        JObject body = parts.Length > 1 ? JObject.Parse(parts[1]) : new JObject();

        int faulted = body.Value<int?>("faultingThread") ?? -1;
        string thread = faulted < 0 ? "unknown thread"
            : body["threads"]?[faulted]?.Value<string>("name") ?? $"thread {faulted}";

        return $"{body["exception"]?.Value<string>("type")} ({body["exception"]?.Value<string>("signal")}) on {thread}, " +
               $"version {header.Value<string>("app_version")}, {body.Value<string>("captureTime")}";
    }

    private static async Task Post(string what, string message)
    {
        try
        {
            var payload = new
            {
                Type = "Error",
                Date = DateTime.UtcNow,
                Client = "obbero-mac/" + what,
                Description = message.Length > MaxDescription ? message[..MaxDescription] : message,
                Host = Uri.TryCreate(MacSettings.MasterUri, UriKind.Absolute, out Uri? server) ? server.Host : string.Empty,
                Info = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    AppVersion = App.Version,
                    OS = Environment.OSVersion.VersionString,
                    RuntimeArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    Client = MacSettings.WorkStation,
                }),
            };

            using StringContent content = new(Newtonsoft.Json.JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            using HttpResponseMessage reply = await Http.PostAsync(Endpoint, content);
        }
        catch (Exception)
        {
            // A report that cannot be delivered is dropped; the local diagnostic remains.
        }
    }
}
