using System.Globalization;
using System.Net;
using Microsoft.Win32;
using ObbeRo.Core.Printing;
using Printing.Classes.Print.Network;

namespace Printing.Classes;

/// <summary>
///     User choices for driver-free network printing, kept under the current
///     user's registry key.
/// </summary>
public static class PrintPreferences
{
    private const string SubKeyName = @"Software\ObbeRo\Settings";

    /// <summary>Port a thermal printer listens on when none is given.</summary>
    public const int DefaultPort = 9100;

    /// <summary>The ordinary Windows print path.</summary>
    public const string RouteLegacy = "legacy";

    /// <summary>Raw socket to the printer's address.</summary>
    public const string RouteSocket = "socket";

    /// <summary>Raw bytes through the Windows print spooler.</summary>
    public const string RouteRaw = "raw";

    /// <summary>Socket where the printer's address is known, otherwise raw bytes through the spooler.</summary>
    public const string RouteAuto = "auto";

    /// <summary>
    ///     Driver families that have no hardware behind them.
    /// </summary>
    public const string DefaultVirtualWriterPatterns =
        "Print To PDF,XPS Document Writer,OneNote,Shared Fax,Virtual Print,Adobe PDF,CutePDF,PDF24,Bullzip,doPDF,PDFCreator,Foxit,novaPDF,PrimoPDF,Microsoft To Do,PORTPROMPT:,nul:,SHRFAX:,Microsoft.Office.OneNote";

    /// <summary>
    ///     Allows jobs to be sent to a printer over a raw socket.
    /// </summary>
    public static bool NetworkPrintingEnabled
    {
        get => GetInt("NetworkPrintingEnabled", 0) == 1;
        set => SetInt("NetworkPrintingEnabled", value ? 1 : 0);
    }

    /// <summary>
    ///     Allows raw bytes to be sent through the print spooler.
    /// </summary>
    public static bool UsbRawPrintingEnabled
    {
        get => GetInt("UsbRawPrintingEnabled", 0) == 1;
        set => SetInt("UsbRawPrintingEnabled", value ? 1 : 0);
    }

    /// <summary>
    ///     Route used for a named printer with no rule of its own: legacy, socket,
    ///     raw or auto.
    /// </summary>
    public static string DefaultRoute
    {
        get
        {
            var raw = GetString("DefaultPrintRoute", RouteLegacy).Trim().ToLowerInvariant();
            // Only the three non-legacy route words are accepted; anything else, including a stale
            // or mistyped value, reads as legacy.
            return raw is RouteSocket or RouteRaw or RouteAuto ? raw : RouteLegacy;
        }
        // Stored trimmed and lower-case, but not checked; the getter does the validating.
        set => SetString("DefaultPrintRoute", (value ?? RouteLegacy).Trim().ToLowerInvariant());
    }

    /// <summary>
    ///     One rule per line: "Printer name = route". Route is an address, or raw,
    ///     usb, socket, auto, off, spooler or legacy; options follow as width=,
    ///     chunk= and delay=.
    /// </summary>
    public static string PrinterRules
    {
        get => GetString("NetworkPrinters", string.Empty);
        set => SetString("NetworkPrinters", value ?? string.Empty);
    }

    /// <summary>
    /// Bytes written per socket send, used when a printer has no rule of its own.
    /// </summary>
    public static int NetworkChunkSize
    {
        // The value is clamped on both read and write, so a hand-edited registry value outside 64
        // to 65536 is still kept in range.
        get => Clamp(GetInt("NetworkChunkSize", 1024), 64, 65536);
        set => SetInt("NetworkChunkSize", Clamp(value, 64, 65536));
    }

    /// <summary>
    /// Pause between chunks in milliseconds.
    /// </summary>
    public static int NetworkChunkDelayMs
    {
        get => Clamp(GetInt("NetworkChunkDelayMs", 20), 0, 2000);
        set => SetInt("NetworkChunkDelayMs", Clamp(value, 0, 2000));
    }

    /// <summary>
    /// Print width in dots, used when a printer has no rule of its own.
    /// 576 dots suits a 3-inch head.
    /// </summary>
    public static int NetworkPaperWidthDots
    {
        get => Clamp(GetInt("NetworkPaperWidthDots", 576), 64, 2048);
        set => SetInt("NetworkPaperWidthDots", Clamp(value, 64, 2048));
    }

    /// <summary>
    /// Paper length, in dots, for the direct route.
    /// </summary>
    public static int DirectPaperHeight
    {
        get => Clamp(GetInt("DirectPaperHeight", 3000), 300, 20000);
        set => SetInt("DirectPaperHeight", Clamp(value, 300, 20000));
    }

    /// <summary>How long the print thread may wait on the Windows printer queue.</summary>
    public static int SpoolerTimeoutMs
    {
        get => Clamp(GetInt("SpoolerTimeoutMs", 15_000), 500, 120_000);
        set => SetInt("SpoolerTimeoutMs", Clamp(value, 500, 120_000));
    }

    /// <summary>Cash-drawer timeout in milliseconds.</summary>
    public static int DrawerTimeoutMs
    {
        get => Clamp(GetInt("DrawerTimeoutMs", 1500), 200, 30_000);
        set => SetInt("DrawerTimeoutMs", Clamp(value, 200, 30_000));
    }

    /// <summary>
    ///     Comma-separated name patterns that identify a printer which has no
    ///     hardware behind it. Under the default route such a printer keeps the
    ///     ordinary print path; a rule naming it explicitly still applies.
    /// </summary>
    public static string VirtualWriterPatterns
    {
        get => GetString("VirtualWriterPatterns", DefaultVirtualWriterPatterns);
        set => SetString("VirtualWriterPatterns", value ?? string.Empty);
    }

    public static bool FitPaperToMaxHeight
    {
        get => GetInt("FitPaperToMaxHeight", 0) == 1;
        set => SetInt("FitPaperToMaxHeight", value ? 1 : 0);
    }

    public static bool FullPageToPdfFile
    {
        get => GetInt("FullPageToPdfFile", 0) == 1;
        set => SetInt("FullPageToPdfFile", value ? 1 : 0);
    }

    /// <summary>
    /// Folder receiving PDFs when <see cref="FullPageToPdfFile"/> is on.
    /// Empty resolves to "GARNOTIA Receipts" under the user's Documents folder.
    /// </summary>
    public static string FullPagePdfFolder
    {
        get => GetString("FullPagePdfFolder", string.Empty);
        set => SetString("FullPagePdfFolder", value ?? string.Empty);
    }

    /// <summary>
    /// The configured PDF folder, or the default "GARNOTIA Receipts" location under
    /// the user's Documents folder when none has been set.
    /// </summary>
    public static string ResolveFullPagePdfFolder()
    {
        var configured = FullPagePdfFolder.Trim();
        // A folder made only of spaces counts as unset.
        return configured.Length > 0
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GARNOTIA Receipts");
    }

    /// <summary>
    ///     Decides how one printer's jobs leave this machine, using the settings
    ///     saved on it.
    /// </summary>
    public static PrintTarget ResolveTarget(string printerName)
    {
        return ResolveTarget(
            printerName,
            NetworkPrintingEnabled,
            UsbRawPrintingEnabled,
            PrinterRules,
            DefaultRoute);
    }

    /// <summary>
    ///     The same decision with the switches, rules and default route passed in.
    /// </summary>
    public static PrintTarget ResolveTarget(string printerName, bool networkEnabled, bool usbRawEnabled, string rules, string defaultRoute)
    {
        // A null or blank name is replaced by the system's default printer, so rules can match the
        // printer that will actually be used.
        var name = ResolveEffectivePrinterName(printerName);

        if (name.Length == 0)
        {
            // No printer name could be found, so print the ordinary way.
            return PrintTarget.Legacy(name);
        }

        // 1. A rule drawn for this printer wins over everything else.
        if (TryFindRule(rules, name, out var rule))
        {
            return FromRule(name, rule, networkEnabled, usbRawEnabled, true);
        }

        // 2. A name that is itself an address is its own rule.
        if (TryParseEndpoint(name, out var address) && address != null)
        {
            if (!networkEnabled)
            {
                return PrintTarget.Legacy(name);
            }

            return PrintTarget.Socket(name, address, NetworkPaperWidthDots, NetworkChunkSize, NetworkChunkDelayMs);
        }

        // 3. Anything else follows the default route.
        return FromRule(name, PrinterRule.ForRoute(defaultRoute), networkEnabled, usbRawEnabled, false);
    }

    /// <summary>
    /// Option values come from the rule and are clamped to the same ranges as the machine-wide
    /// settings; a missing or unparseable option falls back to the saved setting, so "chunk=10"
    /// becomes 64.
    /// </summary>
    private static PrintTarget FromRule(string name, PrinterRule rule, bool networkEnabled, bool usbRawEnabled, bool ruleIsExplicit)
    {
        var width = rule.GetInt("width", NetworkPaperWidthDots, 64, 2048);
        var chunk = rule.GetInt("chunk", NetworkChunkSize, 64, 65536);
        var delay = rule.GetInt("delay", NetworkChunkDelayMs, 0, 2000);
        var route = rule.Route;

        // Checked before the address test, so these words always print the ordinary way whatever
        // the switches say.
        if (IsWord(route, "off") || IsWord(route, RouteLegacy) || IsWord(route, "spooler"))
        {
            return PrintTarget.Legacy(name);
        }

        if (TryParseEndpoint(route, out var fixedAddress) && fixedAddress != null)
        {
            if (!networkEnabled)
            {
                return PrintTarget.Legacy(name);
            }

            return PrintTarget.Socket(name, fixedAddress, width, chunk, delay);
        }

        // "auto" sets both flags: a socket is tried first, and raw spooler bytes are the fallback
        // when no socket endpoint is found or network printing is off.
        var toSocket = IsWord(route, RouteSocket) || IsWord(route, RouteAuto);
        var toRaw = IsWord(route, RouteRaw) || IsWord(route, "usb") || IsWord(route, RouteAuto);

        // A virtual writer keeps the ordinary path under the default route;
        // a rule naming it explicitly stands.
        if (!ruleIsExplicit && (toSocket || toRaw) && WindowsPrinterPorts.IsVirtualWriter(name))
        {
            return PrintTarget.Legacy(name);
        }

        // A socket only where the printer's port yields a raw endpoint;
        // otherwise raw bytes through the spooler when that is allowed.
        if (toSocket && networkEnabled && WindowsPrinterPorts.TryGetRawEndpoint(name, out var endpoint) && endpoint != null)
        {
            return PrintTarget.Socket(name, endpoint, width, chunk, delay);
        }

        if (toRaw && usbRawEnabled)
        {
            return PrintTarget.SpoolerRaw(name, width);
        }

        // Every case left over, including "socket" with no endpoint found, prints the ordinary
        // way.
        return PrintTarget.Legacy(name);
    }

    private static bool TryFindRule(string rules, string name, out PrinterRule rule)
    {
        // The first matching line wins, compared without case; later lines for the same printer
        // are ignored.
        foreach (var candidate in ParseRules(rules))
        {
            if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                rule = candidate;
                return true;
            }
        }

        // A placeholder only, so the out value is never null; callers act on the false return.
        rule = PrinterRule.ForRoute(RouteLegacy);
        return false;
    }

    /// <summary>
    ///     Reads the rules one per line, skipping malformed lines;
    ///     FindRuleErrors() is what reports them.
    /// </summary>
    public static IEnumerable<PrinterRule> ParseRules(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        // Empty entries are dropped, so CRLF, LF and blank lines split the same way.
        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            if (TryParseRule(line, out var rule, out _))
            {
                yield return rule;
            }
        }
    }

    /// <summary>
    ///     Validates one rule. Returns false with an empty error for the blank and
    ///     comment lines that are not rules at all, so they are neither flagged nor kept.
    /// </summary>
    public static bool TryParseRule(string? line, out PrinterRule rule, out string error)
    {
        rule = PrinterRule.ForRoute(RouteLegacy);
        error = string.Empty;

        var text = (line ?? string.Empty).Trim();
        if (text.Length == 0 || text[0] == '#' || text[0] == ';')
        {
            return false;
        }

        // The first '=' splits name from route, so a printer name cannot contain '='; the '='
        // signs in the options stay in the route part.
        var split = text.IndexOf('=');
        // Also catches a line starting with '=', where the name would be empty.
        if (split < 1)
        {
            error = $"'{text}' is not a rule. Each line must read <printer name> = <route>.";
            return false;
        }

        var printerName = text.Substring(0, split).Trim();
        var spec = text.Substring(split + 1).Trim();
        if (printerName.Length == 0)
        {
            error = $"'{text}' does not name a printer.";
            return false;
        }

        if (spec.Length == 0)
        {
            error = $"'{printerName}' has no route. Use an address, or raw, off, or auto.";
            return false;
        }

        var parts = spec.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var route = parts[0];
        if (!IsKnownRoute(route))
        {
            error = $"'{route}' is not a route for '{printerName}'. Use an address such as 192.168.1.50:9100, or raw, off, or auto.";
            return false;
        }

        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < parts.Length; i++)
        {
            var assignment = parts[i];
            var separator = assignment.IndexOf('=');
            // Rejects "=5" and "width=", which have no key or no value.
            if (separator < 1 || separator == assignment.Length - 1)
            {
                error = $"'{assignment}' on '{printerName}' is not a setting. Use width=576, chunk=1024 or delay=20.";
                return false;
            }

            var key = assignment.Substring(0, separator).Trim();
            var value = assignment.Substring(separator + 1).Trim();
            if (!IsKnownOption(key))
            {
                error = $"'{key}' on '{printerName}' is not a setting name. Use width, chunk or delay.";
                return false;
            }

            // Only checks that the value parses; range limits are applied later by
            // PrinterRule.GetInt, so out-of-range numbers are accepted here.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                error = $"'{key}={value}' on '{printerName}' is not a number.";
                return false;
            }

            // A repeated key keeps its last value.
            options[key] = value;
        }

        rule = new PrinterRule(printerName, route, options);
        return true;
    }

    /// <summary>All lines that will not parse, for the settings page to report.</summary>
    public static IEnumerable<string> FindRuleErrors(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            // An empty error marks blank and comment lines, which are not reported.
            if (!TryParseRule(line, out _, out var error) && error.Length > 0)
            {
                yield return error;
            }
        }
    }

    public static bool IsKnownRoute(string route)
    {
        if (TryParseEndpoint(route, out _))
        {
            return true;
        }

        return IsWord(route, "off") || IsWord(route, RouteLegacy) || IsWord(route, "spooler")
               || IsWord(route, RouteRaw) || IsWord(route, "usb") || IsWord(route, RouteSocket) || IsWord(route, RouteAuto);
    }

    private static bool IsKnownOption(string key)
    {
        return string.Equals(key, "width", StringComparison.OrdinalIgnoreCase)
               || string.Equals(key, "chunk", StringComparison.OrdinalIgnoreCase)
               || string.Equals(key, "delay", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWord(string value, string word)
    {
        return string.Equals(value.Trim(), word, StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveEffectivePrinterName(string? printerName)
    {
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            return printerName.Trim();
        }

        try
        {
            // Creating PrinterSettings can throw where no printing subsystem is present; any
            // failure counts as no printer name.
            return new System.Drawing.Printing.PrinterSettings().PrinterName?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    ///     Accepts "192.168.1.50" and "192.168.1.50:9100". The port defaults to 9100.
    /// </summary>
    public static bool TryParseEndpoint(string? value, out IPEndPoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        var port = DefaultPort;

        // Only a single colon is read as a port separator, so IPv6 text with several colons is
        // handed whole to IPAddress.TryParse and keeps port 9100.
        var colon = text.LastIndexOf(':');
        // colon > 0 rejects ":9100" with no address before it.
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            // Exactly one colon, so anything after it must be a port here.
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                return false;
            }

            // Port 0 is refused; 1 to 65535 are allowed.
            if (port is < 1 or > 0xFFFF)
            {
                return false;
            }

            text = text[..colon];
        }

        if (!IPAddress.TryParse(text, out var address))
        {
            return false;
        }

        endpoint = new IPEndPoint(address, port);
        return true;
    }

    /// <summary>Splits the comma-separated pattern list into its entries.</summary>
    public static IEnumerable<string> SplitPatterns(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        foreach (var part in raw.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.Length > 0)
            {
                yield return trimmed;
            }
        }
    }

    /// <summary>
    /// Expects min &lt;= max; with these arguments, 5000 clamped to 64 to 2048 gives 2048.
    /// </summary>
    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    private static int GetInt(string name, int fallback)
    {
        try
        {
            // A missing key or value gives the fallback; a value that will not convert, such as
            // non-numeric text, also falls back through the catch.
            using var key = Registry.CurrentUser.OpenSubKey(SubKeyName);
            var raw = key?.GetValue(name);
            return raw == null ? fallback : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    private static void SetInt(string name, int value)
    {
        try
        {
            // Write failures are ignored, so a setter that cannot save leaves the old value in
            // place with no error.
            using var key = Registry.CurrentUser.CreateSubKey(SubKeyName);
            key.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }

    private static string GetString(string name, string fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SubKeyName);
            return key?.GetValue(name)?.ToString() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static void SetString(string name, string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SubKeyName);
            key.SetValue(name, value, RegistryValueKind.String);
        }
        catch
        {
        }
    }
}

/// <summary>
///     One printer's rule, "Printer name = route" with optional key=value settings
///     after it. Route is an address, or raw, usb, socket, auto, off, spooler or legacy.
/// </summary>
public sealed class PrinterRule
{
    private readonly Dictionary<string, string> _options;

    public string Name { get; }
    public string Route { get; }

    internal PrinterRule(string name, string route, Dictionary<string, string> options)
    {
        Name = name;
        Route = route;
        // A null dictionary is replaced by a case-insensitive one so option lookups never throw.
        _options = options ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal static PrinterRule ForRoute(string route) => new(string.Empty, route ?? "legacy", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    internal int GetInt(string key, int fallback, int min, int max)
    {
        if (!_options.TryGetValue(key, out var raw))
        {
            return fallback;
        }

        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        // Same clamping as PrintPreferences.Clamp, so rule options and machine-wide settings share
        // one range.
        return value < min ? min : value > max ? max : value;
    }
}
