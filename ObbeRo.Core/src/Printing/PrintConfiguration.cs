using System.Globalization;
using System.Net;
using ObbeRo.Core.Settings;

namespace ObbeRo.Core.Printing;

/// <summary>
/// User choices for driver-free printing, kept in a settings store, and the decision they lead to for
/// each printer. The settings keys, the rule syntax and the resolution are the Windows printing
/// classes' own, so a till moved between the two reads the same settings the same way.
/// </summary>
public sealed class PrintConfiguration(ISettingsStore store, IPrinterFacts facts, string defaultVirtualWriterPatterns)
{
    /// <summary>Port a thermal printer listens on when none is given.</summary>
    const int DefaultPort = 9100;

    const string RouteLegacy = "legacy";
    const string RouteSocket = "socket";
    const string RouteRaw = "raw";
    const string RouteAuto = "auto";

    /// <summary>Name patterns of printers with no hardware behind them, as this platform ships them.</summary>
    public string DefaultVirtualWriterPatterns { get; } = defaultVirtualWriterPatterns;

    /// <summary>Allows jobs to be sent to a printer over a raw socket.</summary>
    public bool NetworkPrintingEnabled
    {
        get => store.GetInt("NetworkPrintingEnabled", 0) == 1;
        set => store.SetInt("NetworkPrintingEnabled", value ? 1 : 0);
    }

    /// <summary>Allows raw bytes to be sent through the printer's queue.</summary>
    public bool UsbRawPrintingEnabled
    {
        get => store.GetInt("UsbRawPrintingEnabled", 0) == 1;
        set => store.SetInt("UsbRawPrintingEnabled", value ? 1 : 0);
    }

    /// <summary>Route for a printer with no rule of its own: legacy, socket, raw or auto. Anything
    /// else stored reads as legacy.</summary>
    public string DefaultRoute
    {
        get
        {
            var raw = store.GetString("DefaultPrintRoute", RouteLegacy).Trim().ToLowerInvariant();
            return raw is RouteSocket or RouteRaw or RouteAuto ? raw : RouteLegacy;
        }
        set => store.SetString("DefaultPrintRoute", (value ?? RouteLegacy).Trim().ToLowerInvariant());
    }

    /// <summary>One rule per line: "Printer name = route [width=] [chunk=] [delay=]".</summary>
    public string PrinterRules
    {
        get => store.GetString("NetworkPrinters", string.Empty);
        set => store.SetString("NetworkPrinters", value ?? string.Empty);
    }

    // Each number is kept in range on read and on write, so a hand-edited value is too.
    public int NetworkChunkSize
    {
        get => Math.Clamp(store.GetInt("NetworkChunkSize", 1024), 64, 65536);
        set => store.SetInt("NetworkChunkSize", Math.Clamp(value, 64, 65536));
    }

    public int NetworkChunkDelayMs
    {
        get => Math.Clamp(store.GetInt("NetworkChunkDelayMs", 20), 0, 2000);
        set => store.SetInt("NetworkChunkDelayMs", Math.Clamp(value, 0, 2000));
    }

    /// <summary>Print width in dots for a printer with no rule of its own; 576 suits an 80 mm roll.</summary>
    public int NetworkPaperWidthDots
    {
        get => Math.Clamp(store.GetInt("NetworkPaperWidthDots", 576), 64, 2048);
        set => store.SetInt("NetworkPaperWidthDots", Math.Clamp(value, 64, 2048));
    }

    public int SpoolerTimeoutMs
    {
        get => Math.Clamp(store.GetInt("SpoolerTimeoutMs", 15_000), 500, 120_000);
        set => store.SetInt("SpoolerTimeoutMs", Math.Clamp(value, 500, 120_000));
    }

    public int DrawerTimeoutMs
    {
        get => Math.Clamp(store.GetInt("DrawerTimeoutMs", 1500), 200, 30_000);
        set => store.SetInt("DrawerTimeoutMs", Math.Clamp(value, 200, 30_000));
    }

    /// <summary>Comma-separated name patterns of printers with no hardware behind them.</summary>
    public string VirtualWriterPatterns
    {
        get => store.GetString("VirtualWriterPatterns", DefaultVirtualWriterPatterns);
        set => store.SetString("VirtualWriterPatterns", value ?? string.Empty);
    }

    public bool FullPageToPdfFile
    {
        get => store.GetInt("FullPageToPdfFile", 0) == 1;
        set => store.SetInt("FullPageToPdfFile", value ? 1 : 0);
    }

    /// <summary>Folder receiving PDFs when <see cref="FullPageToPdfFile"/> is on; empty means the default.</summary>
    public string FullPagePdfFolder
    {
        get => store.GetString("FullPagePdfFolder", string.Empty);
        set => store.SetString("FullPagePdfFolder", value ?? string.Empty);
    }

    /// <summary>The configured PDF folder, or "GARNOTIA Receipts" under the user's Documents folder.</summary>
    public string ResolveFullPagePdfFolder()
    {
        var configured = FullPagePdfFolder.Trim();
        return configured.Length > 0
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GARNOTIA Receipts");
    }

    /// <summary>
    /// Whether a document for this printer is saved as a PDF file in <see cref="ResolveFullPagePdfFolder"/>
    /// instead: the setting is on and the printer (a blank name is the default one) is a virtual writer.
    /// </summary>
    public bool SendsFullPageToFile(string? printerName)
    {
        if (!FullPageToPdfFile) return false;
        var name = string.IsNullOrWhiteSpace(printerName) ? facts.DefaultPrinterName().Trim() : printerName.Trim();
        return name.Length > 0 && facts.IsVirtualWriter(name);
    }

    /// <summary>
    /// Whether a print request names a printer of this machine: an installed one under any of its
    /// names, or one a rule is written for. A blank name names none.
    /// </summary>
    public bool IsKnownPrinter(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        var names = facts.NamesOf(printerName.Trim());
        return facts.InstalledPrinters().Concat(ParseRules(PrinterRules).Select(rule => rule.Name))
            .Any(known => names.Contains(known, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Decides how one printer's jobs leave this machine, using the saved settings.</summary>
    public PrintTarget ResolveTarget(string? printerName) =>
        ResolveTarget(printerName, NetworkPrintingEnabled, UsbRawPrintingEnabled, PrinterRules, DefaultRoute);

    /// <summary>The same decision with the switches, rules and default route passed in.</summary>
    public PrintTarget ResolveTarget(string? printerName, bool networkEnabled, bool usbRawEnabled, string rules, string defaultRoute)
    {
        // A blank name is the default printer's, so rules match the printer that will really be used.
        var name = string.IsNullOrWhiteSpace(printerName) ? facts.DefaultPrinterName().Trim() : printerName.Trim();
        if (name.Length == 0) return PrintTarget.Legacy(name);

        // 1. A rule drawn for this printer, under any of its names, wins over everything else; the
        // first matching line counts.
        var names = facts.NamesOf(name);
        var rule = ParseRules(rules).FirstOrDefault(candidate => names.Contains(candidate.Name, StringComparer.OrdinalIgnoreCase));
        if (rule is not null) return FromRule(name, rule, networkEnabled, usbRawEnabled, ruleIsExplicit: true);

        // 2. A name that is itself an address is its own rule.
        if (TryParseEndpoint(name, out var address))
        {
            return networkEnabled
                ? PrintTarget.Socket(name, address!, NetworkPaperWidthDots, NetworkChunkSize, NetworkChunkDelayMs)
                : PrintTarget.Legacy(name);
        }

        // 3. Anything else follows the default route.
        return FromRule(name, new Rule(string.Empty, defaultRoute ?? RouteLegacy, new Dictionary<string, string>()), networkEnabled, usbRawEnabled, ruleIsExplicit: false);
    }

    PrintTarget FromRule(string name, Rule rule, bool networkEnabled, bool usbRawEnabled, bool ruleIsExplicit)
    {
        // Options are clamped to the ranges of the machine-wide settings; a missing one falls back to them.
        var width = rule.GetInt("width", NetworkPaperWidthDots, 64, 2048);
        var chunk = rule.GetInt("chunk", NetworkChunkSize, 64, 65536);
        var delay = rule.GetInt("delay", NetworkChunkDelayMs, 0, 2000);
        var route = rule.Route;

        if (IsWord(route, "off") || IsWord(route, RouteLegacy) || IsWord(route, "spooler")) return PrintTarget.Legacy(name);

        if (TryParseEndpoint(route, out var fixedAddress))
        {
            return networkEnabled ? PrintTarget.Socket(name, fixedAddress!, width, chunk, delay) : PrintTarget.Legacy(name);
        }

        // "auto" tries a socket first and falls back to raw bytes through the queue.
        var toSocket = IsWord(route, RouteSocket) || IsWord(route, RouteAuto);
        var toRaw = IsWord(route, RouteRaw) || IsWord(route, "usb") || IsWord(route, RouteAuto);

        // A virtual writer keeps the ordinary path under the default route; a rule naming it stands.
        if (!ruleIsExplicit && (toSocket || toRaw) && facts.IsVirtualWriter(name)) return PrintTarget.Legacy(name);

        if (toSocket && networkEnabled && facts.TryGetRawEndpoint(name, out var endpoint) && endpoint != null)
        {
            return PrintTarget.Socket(name, endpoint, width, chunk, delay);
        }

        if (toRaw && usbRawEnabled) return PrintTarget.SpoolerRaw(name, width);

        // Every case left over, "socket" with no address found included, prints the ordinary way.
        return PrintTarget.Legacy(name);
    }

    /// <summary>The rules that parse, one per line; <see cref="FindRuleErrors"/> reports the others.</summary>
    static IEnumerable<Rule> ParseRules(string? raw) =>
        Lines(raw).Select(line => TryParseRule(line, out var rule, out _) ? rule : null).OfType<Rule>();

    /// <summary>Every line that will not parse, as a sentence for the settings page.</summary>
    public static IEnumerable<string> FindRuleErrors(string? raw) =>
        Lines(raw).Select(line => TryParseRule(line, out _, out var error) ? string.Empty : error).Where(error => error.Length > 0);

    static IEnumerable<string> Lines(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? [] : raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Reads one rule. Blank and comment lines are no rules, and no errors either.</summary>
    static bool TryParseRule(string line, out Rule? rule, out string error)
    {
        rule = null;
        error = string.Empty;
        var text = line.Trim();
        if (text.Length == 0 || text[0] == '#' || text[0] == ';') return false;

        // The first '=' splits the name from the route, so the options keep theirs.
        var split = text.IndexOf('=');
        if (split < 1)
        {
            error = $"'{text}' is not a rule. Each line must read <printer name> = <route>.";
            return false;
        }

        var printerName = text[..split].Trim();
        var spec = text[(split + 1)..].Trim();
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

        var parts = spec.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var route = parts[0];
        if (!IsKnownRoute(route))
        {
            error = $"'{route}' is not a route for '{printerName}'. Use an address such as 192.168.1.50:9100, or raw, off, or auto.";
            return false;
        }

        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in parts.Skip(1))
        {
            var separator = assignment.IndexOf('=');
            if (separator < 1 || separator == assignment.Length - 1)
            {
                error = $"'{assignment}' on '{printerName}' is not a setting. Use width=576, chunk=1024 or delay=20.";
                return false;
            }

            var key = assignment[..separator].Trim();
            var value = assignment[(separator + 1)..].Trim();
            if (!(IsWord(key, "width") || IsWord(key, "chunk") || IsWord(key, "delay")))
            {
                error = $"'{key}' on '{printerName}' is not a setting name. Use width, chunk or delay.";
                return false;
            }
            // Only parsed here; the range is applied when the rule is used.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                error = $"'{key}={value}' on '{printerName}' is not a number.";
                return false;
            }
            options[key] = value;
        }

        rule = new Rule(printerName, route, options);
        return true;
    }

    static bool IsKnownRoute(string route) =>
        TryParseEndpoint(route, out _) || new[] { "off", RouteLegacy, "spooler", RouteRaw, "usb", RouteSocket, RouteAuto }.Any(word => IsWord(route, word));

    static bool IsWord(string value, string word) => string.Equals(value.Trim(), word, StringComparison.OrdinalIgnoreCase);

    /// <summary>Accepts "192.168.1.50" and "192.168.1.50:9100"; the port defaults to 9100.</summary>
    static bool TryParseEndpoint(string? value, out IPEndPoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var text = value.Trim();
        var port = DefaultPort;
        // Only a single colon separates a port, so IPv6 text goes whole to IPAddress.TryParse.
        var colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port is < 1 or > 0xFFFF) return false;
            text = text[..colon];
        }

        if (!IPAddress.TryParse(text, out var address)) return false;
        endpoint = new IPEndPoint(address, port);
        return true;
    }

    /// <summary>Splits the comma-separated pattern list into its entries.</summary>
    public static IEnumerable<string> SplitPatterns(string? raw) =>
        (raw ?? string.Empty).Split(',').Select(part => part.Trim()).Where(part => part.Length > 0);

    /// <summary>One printer's rule: "Printer name = route" with optional key=value settings after it.</summary>
    sealed record Rule(string Name, string Route, Dictionary<string, string> Options)
    {
        public int GetInt(string key, int fallback, int min, int max) =>
            Options.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? Math.Clamp(value, min, max)
                : fallback;
    }
}
