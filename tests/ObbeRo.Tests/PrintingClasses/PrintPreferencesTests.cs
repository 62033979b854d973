/*
 * Checks how PrintPreferences turns the printer rules text into print targets for each printer.
 * ParseRules and FindRuleErrors read the same line format: a name, an equals sign, a route and
 * optional name=value settings. TryParseEndpoint reads an address with an optional port.
 * ResolveTarget combines a printer name, the network and raw printing switches, the rules text and
 * a default route. From these it yields a route, an endpoint, and the paper width, chunk size and
 * chunk delay, clamped to their ranges.
 */
using System.Net;
using ObbeRo.Core.Printing;
using Printing.Classes;
using Xunit;

namespace ObbeRo.Tests.PrintingClasses;

// The registry is absent here, so the machine-wide settings read as their defaults: 576 dots, 1024-byte
// chunks, 20 ms delay, and the default virtual-writer patterns.
public class PrintPreferencesTests
{
    [Fact]
    public void ParseRules_KeepsRulesWithTheirOptionsAndSkipsCommentsBlanksAndBadLines()
    {
        // Lines starting with # or ; are dropped, and so are blank lines. A line without an equals
        // sign is skipped. Both CRLF and LF end a line, and setting names match regardless of
        // case.
        var rules = PrintPreferences.ParseRules(
            "# kitchen\r\n\r\nKitchen Printer = 192.168.1.50:9101 width=512 CHUNK=256 width=384\n; note\nbroken line\nBar = raw").ToList();

        Assert.Equal(new[] { "Kitchen Printer", "Bar" }, rules.Select(r => r.Name));
        Assert.Equal("192.168.1.50:9101", rules[0].Route);
        // When a setting repeats, the later value wins: width=512 then width=384 reads as 384. An
        // absent delay yields the fallback passed second, here 7.
        Assert.Equal(384, rules[0].GetInt("width", 0, 64, 2048));
        Assert.Equal(256, rules[0].GetInt("chunk", 0, 64, 65536));
        Assert.Equal(7, rules[0].GetInt("delay", 7, 0, 2000));
    }

    [Theory]
    [InlineData("no separator", "is not a rule")]
    [InlineData("= raw", "is not a rule")]
    [InlineData("Bar =", "has no route")]
    [InlineData("Bar = printer9", "is not a route")]
    [InlineData("Bar = raw width", "is not a setting.")]
    [InlineData("Bar = raw width=", "is not a setting.")]
    [InlineData("Bar = raw speed=5", "is not a setting name")]
    [InlineData("Bar = raw delay=fast", "is not a number")]
    public void FindRuleErrors_ReportsEachBadLineOnce(string line, string expected)
    {
        // The prefix lines are a comment, a blank and a valid rule, and they must raise nothing.
        // The single error therefore belongs to the appended line, so each case checks that a bad
        // line yields one message and not one per fault.
        var errors = PrintPreferences.FindRuleErrors("# comment\n\nGood = off\n" + line).ToList();

        Assert.Single(errors);
        Assert.Contains(expected, errors[0]);
    }

    [Theory]
    [InlineData("192.168.1.50", "192.168.1.50:9100")]
    [InlineData(" 10.0.0.7:515 ", "10.0.0.7:515")]
    [InlineData("::1", "[::1]:9100")]
    [InlineData(":9100", null)]
    [InlineData("10.0.0.7:0", null)]
    [InlineData("10.0.0.7:port", null)]
    public void TryParseEndpoint_ReadsAddressAndPort(string text, string? expected)
    {
        // A missing port becomes 9100, an IPv6 address is written in brackets, and surrounding
        // spaces are trimmed. An empty host, port 0 or a non-numeric port fails and leaves the
        // endpoint null.
        var parsed = PrintPreferences.TryParseEndpoint(text, out var endpoint);

        Assert.Equal(expected != null, parsed);
        Assert.Equal(expected, endpoint?.ToString());
    }

    [Fact]
    public void ResolveTarget_ExplicitAddressRuleClampsItsOptionsAndNeedsNetworkPrinting()
    {
        const string rules = "kitchen = 10.0.0.5:9101 width=5000 chunk=10\nKitchen = raw";

        // Lookup trims the name and ignores case, and the first matching line wins. So " Kitchen "
        // takes the socket rule, reports the trimmed name, and has width 5000 clamped to 2048 and
        // chunk 10 clamped to 64, with the default 20 ms delay. With network printing off, the
        // same rule falls back to Legacy even though raw printing is on.
        var target = PrintPreferences.ResolveTarget(" Kitchen ", true, false, rules, "legacy");
        var off = PrintPreferences.ResolveTarget("Kitchen", false, true, rules, "raw");

        Assert.Equal(PrintRoute.Socket, target.Route);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.5"), 9101), target.Endpoint);
        Assert.Equal("Kitchen", target.PrinterName);
        Assert.Equal((2048, 64, 20), (target.PaperWidthDots, target.ChunkSize, target.ChunkDelayMs));
        Assert.Equal(PrintRoute.Legacy, off.Route);
    }

    [Fact]
    public void ResolveTarget_NameThatIsAnAddressIsItsOwnRule()
    {
        // A name that parses as an address needs no rule: it gets port 9100 and the machine-wide
        // defaults. It is still routed by socket only while network printing is switched on.
        var target = PrintPreferences.ResolveTarget("10.0.0.9", true, false, "", "legacy");

        Assert.Equal(PrintRoute.Socket, target.Route);
        Assert.Equal("10.0.0.9:9100", target.Endpoint?.ToString());
        Assert.Equal((576, 1024, 20), (target.PaperWidthDots, target.ChunkSize, target.ChunkDelayMs));
        Assert.Equal(PrintRoute.Legacy, PrintPreferences.ResolveTarget("10.0.0.9", false, true, "", "raw").Route);
    }

    [Theory]
    // Legacy words beat every switch, whether from a rule or the default route.
    [InlineData("Bar", "Bar = off", "raw", PrintRoute.Legacy)]
    [InlineData("Bar", "", "legacy", PrintRoute.Legacy)]
    [InlineData("Bar", "", "nonsense", PrintRoute.Legacy)]
    // No port here gives a socket endpoint, so auto falls back to raw bytes through the spooler.
    [InlineData("Bar", "", "auto", PrintRoute.SpoolerRaw)]
    [InlineData("Bar", "Bar = socket", "legacy", PrintRoute.Legacy)]
    // A virtual writer keeps the ordinary path under the default route, but a rule naming it stands.
    [InlineData("Microsoft Print to PDF", "", "raw", PrintRoute.Legacy)]
    [InlineData("Microsoft Print to PDF", "microsoft print to pdf = raw", "legacy", PrintRoute.SpoolerRaw)]
    public void ResolveTarget_LegacyRawAndDefaultRoutes(string printer, string rules, string defaultRoute, PrintRoute expected)
    {
        // Both switches are on here, so only the rule and the default-route word decide. IsDirect
        // is true exactly when the route is not Legacy.
        var target = PrintPreferences.ResolveTarget(printer, true, true, rules, defaultRoute);

        Assert.Equal(expected, target.Route);
        Assert.Equal(expected != PrintRoute.Legacy, target.IsDirect);
    }

    [Fact]
    public void ResolveTarget_RawNeedsRawPrintingSwitchedOnAndKeepsTheRuleWidth()
    {
        // A usb rule also maps to SpoolerRaw and keeps its width. A raw rule with raw printing off
        // falls back to Legacy, even with network printing on.
        var on = PrintPreferences.ResolveTarget("Bar", false, true, "Bar = usb width=384", "legacy");
        var off = PrintPreferences.ResolveTarget("Bar", true, false, "Bar = raw width=384", "legacy");

        Assert.Equal((PrintRoute.SpoolerRaw, 384), (on.Route, on.PaperWidthDots));
        Assert.Equal(PrintRoute.Legacy, off.Route);
    }
}
