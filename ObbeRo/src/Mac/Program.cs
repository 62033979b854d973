using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ObbeRo.Core.Printing;
using ObbeRo.Mac.Browser;
using ObbeRo.Mac.Identity;
using Xilium.CefGlue;
using System.Reflection;
using Xilium.CefGlue.BrowserProcess;
using Xilium.CefGlue.Common;
using Xilium.CefGlue.Common.Handlers;

namespace ObbeRo.Mac;

internal static class Program
{
    private const string AppMutexName = @"Global\EvraraObbeRoSingleInstanceMutex";
    private const string InitIdentityArgument = "--init-identity";
    private const int IdentityReady = 0;
    private const int IdentityNotCreated = 1;
    private const int IdentityUnreadable = 2;

    [STAThread]
    private static int Main(string[] args)
    {
        if (Array.Exists(args, arg => arg == "--type=renderer"))
        {
            RendererMemory.Start();
        }

        CefSubProcess.Run(args, true);

        if (Array.Exists(args, arg => arg.Equals(InitIdentityArgument, StringComparison.OrdinalIgnoreCase)))
        {
            return InitIdentity();
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) => ProblemReport.NoteUnhandled(e.ExceptionObject);

        using Mutex instance = new(initiallyOwned: true, AppMutexName, out bool firstInstance);
        if (!firstInstance)
        {
            Console.Error.WriteLine("GARNOTIA is already running.");
            return 0;
        }

        // Avalonia owns the event loop and the window.
        AppBuilder.Configure<App>().UsePlatformDetect()
            .AfterSetup(builder =>
            {
                InitIdentity();
                MacServices.ReadIdentity();
                StartPrintServer();

                // Chromium starts only after the print server is up.
                StartChromium();

                // Crash reports from earlier runs are sent once startup is done. The look-back
                // is kept until a run gets here, so a crash is never skipped.
                _ = Task.Run(ProblemReport.SendCrashesSinceLastLaunch);
            })
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    /// <summary>Runs after Avalonia's setup rather than from Main.</summary>
    private static void StartChromium()
    {
        Directory.CreateDirectory(MacPaths.BrowserCache);
        Directory.CreateDirectory(ReceiptFileDestination.DiagnosticsFolder);

        List<KeyValuePair<string, string>> flags = [
            new("disable-extensions", "1"),
            new("disable-plugins", "1"),
            new("disable-speech-api", "1"),
            new("disable-site-isolation-trials", "1"),
            new("disable-webgl", "1"),
            new("disable-shared-workers", "1"),
            new("disable-webrtc", "1"),

            // Background throttling is disabled.
            new("disable-background-timer-throttling", "1"),
            new("disable-backgrounding-occluded-windows", "1"),
            new("disable-renderer-backgrounding", "1"),
        ];
        if (!App.IsSignedForRelease)
        {
            // Development builds avoid Keychain prompts.
            flags.Add(new("use-mock-keychain", "1"));
            // Development builds only: pages may read across origins.
            flags.Add(new("disable-web-security", "1"));
        }

        string? debuggingPort = Environment.GetEnvironmentVariable("OBBERO_REMOTE_DEBUGGING_PORT");
        if (!App.IsSignedForRelease && int.TryParse(debuggingPort, out _))
        {
            flags.Add(new("remote-debugging-port", debuggingPort!));
        }

        if (!App.IsSignedForRelease && Environment.GetEnvironmentVariable("OBBERO_IGNORE_CERTIFICATE_ERRORS") == "1")
        {
            flags.Add(new("ignore-certificate-errors", "1"));
        }

        CefRuntimeLoader.Initialize(new CefSettings
        {
            // The renderer, GPU and utility processes are this executable in another role.
            BrowserSubprocessPath = Environment.ProcessPath,

            RootCachePath = MacPaths.BrowserCache,
            CachePath = MacPaths.BrowserCache,

            UserAgent = "Evrara/GARNOTIA-Box",

            WindowlessRenderingEnabled = false,

            // Session cookies survive a restart, kept in the cache above.
            PersistSessionCookies = true,

            LogFile = Path.Combine(ReceiptFileDestination.DiagnosticsFolder, "browser.log"),

            LogSeverity = CefLogSeverity.Warning
        }, flags.ToArray());

        LoadChromium();
    }

    /// <summary>CefRuntimeLoader's handler-taking Load is internal, so it is reached by reflection
    /// to install the message pump.</summary>
    private static void LoadChromium()
    {
        System.Reflection.MethodInfo? load = typeof(CefRuntimeLoader).GetMethod(
            "Load", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic, [typeof(BrowserProcessHandler)]);

        if (load is null)
        {
            ReceiptFileDestination.AppendDiagnostic(
                $"{DateTime.Now:s} | browser | CefRuntimeLoader.Load(handler) not found; CefGlue's own message pump and bundle path are in use");
            return;
        }

        // The base directory is moved up one level for the duration of this call, where CefGlue
        // looks for the bundle.
        string baseDirectory = AppContext.BaseDirectory;
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.GetDirectoryName(baseDirectory.TrimEnd('/'))!);
        try
        {
            load.Invoke(null, [new MessagePump()]);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
        }
    }

    /// <summary>A startup failure must not keep the window from opening; it is reported
    /// instead.</summary>
    private static void StartPrintServer()
    {
        if (!MacSettings.RemotePrintingEnabled)
        {
            return;
        }

        try
        {
            MacServices.StartPrintServer();
        }
        catch (Exception error)
        {
            ProblemReport.Send("print-server", "The print server did not start: " + error.Message);
        }
    }

    private static int InitIdentity()
    {
        try
        {
            new MacMachineIdentity().CreateInstallationIdIfMissing();
            return IdentityReady;
        }
        catch (InvalidOperationException error)
        {
            ProblemReport.Send("installation-id", error.Message);
            return IdentityUnreadable;
        }
        catch (Exception error)
        {
            ProblemReport.Send("installation-id", error.Message);
            return IdentityNotCreated;
        }
    }
}
