using ObbeRo.Core.Printing;
using ObbeRo.Core.Settings;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class PrintConfigurationTests
{
    static PrintConfiguration Configuration(FakeFacts? facts = null) =>
        new(new JsonFileSettingsStore(TestFiles.NewPath("settings.json")), facts ?? new FakeFacts("Bar", "Office", "Save as PDF"), "PDF");

    [Theory]
    // A rule wins, under any of the printer's names; its options are clamped.
    [InlineData("Bar", "bar_queue = 192.168.1.50 width=5000 chunk=10", "legacy", "'Bar' at 192.168.1.50:9100 (2048 dots, chunk 64B, delay 20ms)")]
    [InlineData("Bar", "Bar = off\nBar = raw", "auto", "'Bar' through the system print queue")]
    // A name that is an address is its own rule.
    [InlineData("10.1.1.9:9101", "", "legacy", "'10.1.1.9:9101' at 10.1.1.9:9101 (576 dots, chunk 1024B, delay 20ms)")]
    // auto: the queue's own socket first, raw through the queue otherwise.
    [InlineData("Bar", "", "auto", "'Bar' at 127.0.0.1:9100 (576 dots, chunk 1024B, delay 20ms)")]
    [InlineData("Office", "", "auto", "'Office' as RAW through its print queue (576 dots)")]
    // A virtual writer keeps its driver under the default route, but a rule naming it stands.
    [InlineData("Save as PDF", "", "raw", "'Save as PDF' through the system print queue")]
    [InlineData("Save as PDF", "Save as PDF = raw width=384", "legacy", "'Save as PDF' as RAW through its print queue (384 dots)")]
    // A blank name is the default printer.
    [InlineData(" ", "Office = raw", "legacy", "'Office' as RAW through its print queue (576 dots)")]
    public void EachPrinterGoesWhereItsRuleOrTheDefaultRouteSays(string printer, string rules, string route, string described)
    {
        var config = Configuration(new FakeFacts("Bar", "Office", "Save as PDF") { DefaultPrinter = "Office" });

        Assert.Equal(described, config.ResolveTarget(printer, networkEnabled: true, usbRawEnabled: true, rules, route).Describe());
    }

    [Theory]
    [InlineData("Bar = 192.168.1.50", false, true, "Legacy")]
    [InlineData("Bar = raw", false, false, "Legacy")]
    [InlineData("Bar = socket", false, true, "Legacy")]
    [InlineData("Bar = socket", true, false, "Socket")]
    public void TheSwitchesHoldBackTheirRoutes(string rules, bool network, bool usb, string expected)
    {
        Assert.Equal(expected, Configuration().ResolveTarget("Bar", network, usb, rules, "legacy").Route.ToString());
    }
}
