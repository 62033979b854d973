// Self-update for signed releases: asks the download area whether a later version
// is out, fetches and verifies it, and swaps the app over once the operator agrees
// to restart. Builds that are not signed do not update themselves.
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Newtonsoft.Json;
using ObbeRo.Core.Updates;
using ObbeRo.Mac.Windows;

namespace ObbeRo.Mac.Updates;

internal static class MacUpdater
{
    public const string FeedUrl = "https://downloads.vendor.example/obbero/mac/feed.json";
    private const string AdHoc = "(ad hoc)";
    private enum Reason { Start, Timer, Asked }

    // Set once an update is ready, and answered again while the operator does not
    // answer the restart question, so choosing "Later" and coming back is not a
    // dead end.
    private static bool checking, askWhenReady, asking;
    private static string? readyUpdate, readyBundle;

    // When the operator last asked; an answer that comes much later is not shown.
    private static DateTime askedAt = DateTime.MinValue;
    private static readonly TimeSpan AnswerWhileWaiting = TimeSpan.FromSeconds(30);
    private static bool StillWaiting => DateTime.UtcNow - askedAt < AnswerWhileWaiting;

    /// <summary>
    /// Only unsigned builds may point at another feed through the environment.
    /// </summary>
    private static string? TestFeed =>
        // A signed build never reads a redirect, whatever the environment says.
        App.IsSignedForRelease ? null : Environment.GetEnvironmentVariable("OBBERO_UPDATE_FEED");

    public static void CheckSoon(Window owner)
    {
        // The first check waits two seconds after start, then one runs every three hours for as
        // long as the app runs.
        DispatcherTimer.RunOnce(() => Check(owner, Reason.Start), TimeSpan.FromSeconds(2));
        DispatcherTimer.Run(() => { Check(owner, Reason.Timer); return true; }, TimeSpan.FromHours(3));
    }

    public static void CheckNow(Window owner) => Check(owner, Reason.Asked);

    private static async Task Check(Window owner, Reason reason)
    {
        var quietly = reason != Reason.Asked;
        // Stamps the request so a slow answer more than thirty seconds later does not pop up
        // unasked.
        if (!quietly) askedAt = DateTime.UtcNow;
        // Once an update is staged no further check runs; an asked check goes straight to the
        // restart question.
        if (readyUpdate is not null)
        {
            if (!quietly) await AskToRestart(owner);
            return;
        }
        if (checking)
        {
            if (!quietly)
            {
                // The running check will ask to restart when it finishes, if that is within the
                // waiting window.
                askWhenReady = true;
                await MessageDialog.Tell(owner, "Updates", "GARNOTIA is already getting an update. When it is ready, choose Restart to Install Update… in the GARNOTIA menu.");
            }
            return;
        }
        checking = true;
        askWhenReady = !quietly;
        try
        {
            var bundle = RunningBundle();
            // With a test feed, an unsigned bundle is treated as team "(ad hoc)", and the staged
            // update must then be unsigned too.
            var team = bundle is not null ? TeamOf(bundle) ?? (TestFeed is not null ? AdHoc : null) : null;
            if (bundle is null || team is null)
            {
                if (!quietly) await MessageDialog.Tell(owner, "Updates",
                    "This build of GARNOTIA is not a signed release, so it does not update itself.");
                return;
            }

            var feed = await ReadFeed();
            // The feed is keyed by machine architecture.
            var download = IsAppleSilicon() ? feed?.Arm64 : feed?.X64;
            // Only a strictly higher version counts; a missing entry for this architecture or an
            // unparsable version is reported as up to date.
            if (feed is null || download is null || !Version.TryParse(feed.Version, out var latest) || latest <= Version.Parse(App.Version))
            {
                if (!quietly) await MessageDialog.Tell(owner, "Updates", "GARNOTIA " + App.Version + " is the latest version.");
                return;
            }

            // Checked before Prepare runs, which may delete and refetch a zip whose hash does not
            // match.
            var previouslyDownloaded = File.Exists(DownloadedZip(feed.Version));
            // Awaited inside the try, so a failed download is reported.
            var preparing = Task.Run(() => Prepare(download, feed.Version, team));
            if (!quietly && !previouslyDownloaded)
                await MessageDialog.Tell(owner, "Updates",
                    "GARNOTIA " + feed.Version + " is downloading. When it is ready, choose Restart to Install Update… in the GARNOTIA menu.");
            readyUpdate = await preparing;
            readyBundle = bundle;
            App.OfferRestartToUpdate();
            // At start, an update fetched in an earlier session is offered at once, since the
            // operator has already waited for it.
            if ((askWhenReady && StillWaiting) || reason == Reason.Start && previouslyDownloaded)
                await AskToRestart(owner);
        }
        catch (Exception ex)
        {
            // Silent checks run on a timer; offline then is expected, and each one
            // would otherwise land as a crash report. A question the operator asked
            // still gets an answer.
            if (reason != Reason.Timer || !IsNetworkFailure(ex)) ProblemReport.Send("update", ex.Message);
            // An error is shown only if the operator asked within the last thirty seconds.
            if (!quietly && StillWaiting)
                await MessageDialog.Tell(owner, "Updates", "The update could not be installed: " + ex.Message);
        }
        finally { checking = false; }
    }

    // Asks whether to restart and install now; one question at a time.
    private static async Task AskToRestart(Window owner)
    {
        // A second request while the question is open is ignored.
        if (asking || readyUpdate is null || readyBundle is null) return;
        asking = true;
        try
        {
            if (await MessageDialog.Ask(owner,
                    "Update GARNOTIA now?",
                    "GARNOTIA restarts to finish the update.",
                    "Restart and Update", "Later", noIsDefault: true))
                Install(readyBundle, readyUpdate);
        }
        finally { asking = false; }
    }

    // Quiet checks are rerun every few hours and some machines are offline; that
    // is not a problem worth a report or a scare.
    private static bool IsNetworkFailure(Exception ex) =>
        ex is HttpRequestException or TimeoutException or OperationCanceledException or IOException;

    private static async Task<Feed?> ReadFeed()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var json = await http.GetStringAsync(TestFeed ?? FeedUrl);
        return JsonConvert.DeserializeObject<Feed>(json);
    }

    // Where the download for this version is kept.
    private static string DownloadedZip(string version) =>
        Path.Combine(MacPaths.Updates, version, "update.zip");

    private static async Task<string> Prepare(Feed.Download download, string version, string team)
    {
        // Only this version's folder is kept; folders left by older versions are removed first.
        Directory.CreateDirectory(MacPaths.Updates);
        foreach (var stale in Directory.GetDirectories(MacPaths.Updates))
            if (Path.GetFileName(stale) != version) Directory.Delete(stale, true);
        var folder = Path.Combine(MacPaths.Updates, version);
        Directory.CreateDirectory(folder);
        var zip = DownloadedZip(version);

        // A leftover zip whose hash differs from the feed's is discarded and downloaded again.
        if (File.Exists(zip) && !UpdateDownload.Sha256Of(zip).Equals(download.Sha256, StringComparison.OrdinalIgnoreCase))
            File.Delete(zip);
        if (!File.Exists(zip))
            await UpdateDownload.Fetch(download.Url, zip, download.Sha256);

        var staged = Path.Combine(folder, "GARNOTIA.app");
        // Cleared so the check below sees only what this zip unpacks.
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        var unpack = ProcessRunner.Run("/usr/bin/ditto", ["-x", "-k", zip, folder], null, 120000);
        if (!unpack.Succeeded)
            throw new InvalidOperationException(
                "The update could not be unpacked: " + unpack.Error.Trim());
        if (!Directory.Exists(staged))
            throw new InvalidOperationException("The update does not contain GARNOTIA.app.");

        // Strict deep verification covers nested code, not just the outer bundle.
        var verify = ProcessRunner.Run("/usr/bin/codesign", ["--verify", "--deep", "--strict", staged], null, 120000);
        if (!verify.Succeeded)
            throw new InvalidOperationException(
                "The update's signature does not verify: " + verify.Error.Trim());
        // The new bundle must carry the same team as the running one, or both be ad hoc.
        if ((TeamOf(staged) ?? AdHoc) != team)
            throw new InvalidOperationException(
                "The update is not signed by the same developer as this copy of GARNOTIA.");
        // Guards against a feed that names one version but serves another.
        if (BundleVersion(staged) != version)
            throw new InvalidOperationException(
                $"The feed announced {version}, but the update is version {BundleVersion(staged)}.");
        return staged;
    }

    // A waiter rather than a self-restart: the app cannot replace its own bundle
    // while it is running. The running bundle is moved aside before the new one
    // moves in, put back if that move fails, and deleted once it succeeds.
    private static void Install(string bundle, string update)
    {
        // The script is written beside the downloads and run by /bin/sh, so it needs no execute
        // bit.
        var helper = Path.Combine(MacPaths.Updates, "install.sh");
        File.WriteAllText(helper, """
            #!/bin/sh
            # Waits for GARNOTIA Box to quit, swaps in the new app, and opens it.
            pid="$1"; bundle="$2"; update="$3"
            while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
            previous="$bundle.previous"
            rm -rf "$previous"
            if mv "$bundle" "$previous"; then
              if mv "$update" "$bundle"; then
                rm -rf "$previous"
              else
                mv "$previous" "$bundle"
              fi
            fi
            open "$bundle"
            """);
        // Arguments go through ArgumentList, so paths with spaces reach the script intact.
        Process.Start(new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            ArgumentList = { helper, Environment.ProcessId.ToString(), bundle, update }
        });

        // Quitting is posted to the UI thread; the script waits for this process id to end before
        // moving anything.
        Dispatcher.UIThread.Post(() =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
    }

    // The architecture of the machine, translation or not. Under Rosetta 2
    // ProcessArchitecture reports x64 on an Apple chip, so the translation
    // sysctl is what tells the two apart.
    [DllImport("libc")]
    private static extern int sysctlbyname(string name, ref int oldValue, ref nint oldSize, nint newValue, nint newSize);
    private static bool IsAppleSilicon()
    {
        // A native arm64 process is already on an Apple chip.
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64) return true;
        int translated = 0; nint size = sizeof(int);
        // A failed call, as on an Intel Mac, counts as not translated.
        return sysctlbyname("sysctl.proc_translated", ref translated, ref size, 0, 0) == 0 && translated == 1;
    }

    // .../ObbeRo.app/Contents/MacOS -> .../ObbeRo.app, or null when run outside a bundle.
    private static string? RunningBundle()
    {
        // Two levels up from Contents/MacOS; anything not ending in ".app" is not updatable.
        var bundle = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
        return bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? bundle : null;
    }

    // The signing team of a signed bundle, or null when it is not developer signed.
    private static string? TeamOf(string bundle)
    {
        var info = ProcessRunner.Run("/usr/bin/codesign", ["-dv", bundle], null, 15000);
        // codesign -dv writes its details to standard error, so both streams are searched.
        var team = System.Text.RegularExpressions.Regex.Match(info.Error + info.Output, @"TeamIdentifier=(\w+)");
        // An unsigned bundle reports "TeamIdentifier=not set", which \w+ captures as "not".
        return team.Success && team.Groups[1].Value != "not" ? team.Groups[1].Value : null;
    }

    private static string BundleVersion(string bundle) =>
        ProcessRunner.Run("/usr/bin/defaults", ["read", Path.Combine(bundle, "Contents", "Info.plist"), "CFBundleVersion"], null, 15000).Output.Trim();

    private sealed class Feed
    {
        public sealed class Download
        {
            public string Url { get; set; } = string.Empty;
            public string Sha256 { get; set; } = string.Empty;
        }

        public string Version { get; set; } = string.Empty;
        public Download? Arm64 { get; set; }
        public Download? X64 { get; set; }
    }
}
