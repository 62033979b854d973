/*
 * Starts one RemotePrintServer for the whole collection, with a RecordingHost behind it, and sends
 * it real HTTP requests on its browser and phone ports. Each job is posted as a JSON body whose
 * "Data" field holds the job's JSON in base64. The browser port accepts any printer name. The
 * phone port needs the pairing key as a Bearer token and a printer that is installed or named by a
 * rule, and it answers 401 or 400 when either is missing. Because every test shares the one host,
 * the asserts look for particular IDs rather than counts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;
using ObbeRo.Core.Printing;
using ObbeRo.Core.PrintServer;
using ObbeRo.Core.Settings;
using Xunit;

namespace ObbeRo.Tests.Core;

/// <summary>One server for the whole run: it binds fixed ports and has no stop.</summary>
public sealed class RunningPrintServer
{
    internal RecordingHost Host { get; } = new();
    internal PhonePairing Pairing { get; }

    public RunningPrintServer()
    {
        var store = new JsonFileSettingsStore(TestFiles.NewPath("settings.json"));
        // This rule lets the phone test name a printer that is known only by rule; the test sends
        // "kitchen" in lower case.
        store.SetString("NetworkPrinters", "Kitchen = raw");
        Pairing = new PhonePairing(store);
        // Set before Start; the tests reach the phone port at 127.0.0.1.
        WebServer.PhoneAddressForTests = IPAddress.Loopback;
        // Only "Bar" is installed, so on the phone port "Bar", its other name "bar_queue", and the
        // ruled "Kitchen" are accepted, and "Nowhere" is not.
        new RemotePrintServer(Host, Pairing, new PrintConfiguration(store, new FakeFacts("Bar"), "")).Start();
    }
}

/// <summary>
/// As a collection fixture, RunningPrintServer is built once by xUnit and shared by every class in
/// the collection, so the fixed ports are bound only once.
/// </summary>
[CollectionDefinition("Print server")]
public sealed class PrintServerCollection : ICollectionFixture<RunningPrintServer>;

[Collection("Print server")]
public sealed class PrintServerTests(RunningPrintServer server)
{
    static readonly HttpClient Http = new();
    static readonly string Browser = $"http://127.0.0.1:{WebServer.BrowserPort}";
    static readonly string Phone = $"http://127.0.0.1:{WebServer.PhonePort}";

    static HttpRequestMessage Post(string url, object job, string? key = null)
    {
        // The job is serialized to JSON, encoded as UTF-8 and then base64, and wrapped as {"Data":
        // ...}.
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(job)));
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(new { Data = data }) };
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    [Fact]
    public async Task GetPrintAnswersOnBothPorts()
    {
        Assert.Null(WebServer.BrowserPortUnavailable);
        // The Origin header is sent so the answer carries Access-Control-Allow-Origin, which is
        // checked below to be "*".
        var page = new HttpRequestMessage(HttpMethod.Get, Browser + "/print") { Headers = { { "Origin", "https://apps.till.example" } } };
        var answer = await Http.SendAsync(page);
        Assert.Equal("It works!", await answer.Content.ReadAsStringAsync());
        Assert.Equal("*", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // An unauthenticated GET on the phone port still answers, and it reports that no phone is
        // paired.
        Assert.Contains("\"paired\":false", await Http.GetStringAsync(Phone + "/print"));
    }

    [Fact]
    public async Task BillsAndOrdersFromThisMachineReachTheHost()
    {
        // "Anywhere" is not installed, but the browser port prints it anyway and also passes on
        // its cash-drawer request.
        var bill = await Http.SendAsync(Post(Browser + "/print/bill", new { ID = 41, PrinterName = "Anywhere", OpenCashDrawer = true }));
        var order = await Http.SendAsync(Post(Browser + "/print/order", new { ID = 42, PrinterName = "Anywhere" }));

        Assert.Equal(HttpStatusCode.OK, bill.StatusCode);
        Assert.Equal(HttpStatusCode.OK, order.StatusCode);
        Assert.Contains(server.Host.Bills, b => b.ID == 41);
        Assert.Contains(server.Host.Orders, o => o.ID == 42);
        Assert.Contains("Anywhere", server.Host.Drawers);
    }

    [Fact]
    public async Task ThePhonePortWantsThePairingKeyAndAPrinterOfThisMachine()
    {
        var key = server.Pairing.CurrentKey;
        var unpaired = await Http.SendAsync(Post(Phone + "/print/bill", new { ID = 51, PrinterName = "Bar" }));
        var unknown = await Http.SendAsync(Post(Phone + "/print/bill", new { ID = 52, PrinterName = "Nowhere" }, key));
        var installed = await Http.SendAsync(Post(Phone + "/print/bill", new { ID = 53, PrinterName = "bar_queue", OpenCashDrawer = true }, key));
        var ruled = await Http.SendAsync(Post(Phone + "/print/order", new { ID = 54, PrinterName = "kitchen" }, key));

        Assert.Equal(HttpStatusCode.Unauthorized, unpaired.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("Nowhere", await unknown.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, installed.StatusCode);
        Assert.Equal(HttpStatusCode.OK, ruled.StatusCode);
        // Neither the bill without a key nor the bill for an unknown printer reaches the host.
        Assert.DoesNotContain(server.Host.Bills, b => b.ID is 51 or 52);
        // Bill 53 is printed, but its cash-drawer request from the phone port is not passed to the
        // host.
        Assert.DoesNotContain("bar_queue", server.Host.Drawers);
    }
}
