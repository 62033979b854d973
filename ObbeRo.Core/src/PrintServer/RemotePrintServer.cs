using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using ObbeRo.Core.Models;
using ObbeRo.Core.Printing;

namespace ObbeRo.Core.PrintServer;

/// <summary>What the print endpoints need from the application that does the printing.</summary>
public interface IPrintHost
{
    Task PrintBill(BillPrint billPrint);
    Task PrintOrder(OrderPrint orderPrint);
    /// <summary>Opens the cash drawer attached to a printer.</summary>
    bool OpenCashDrawer(string? printerName);
}

public class RemotePrintRequest
{
    /// <summary>Base64 of a UTF-8 JSON bill/order print request.</summary>
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// The Kestrel service that accepts bill and order prints. GET /print answers a plain marker on the local port
/// and the pairing state on the phone port.
/// </summary>
public sealed class RemotePrintServer(IPrintHost host, PhonePairing pairing, PrintConfiguration printers)
{
    /// <summary>Why the service is not running. Null while it is.</summary>
    public string? StartFailure { get; private set; } = "Remote printing is switched off.";

    public void Start()
    {
        try
        {
            var app = WebServer.Build();
            MapRoutes(app);
            app.StartAsync().GetAwaiter().GetResult();
            StartFailure = null;
        }
        catch (Exception exception)
        { StartFailure = exception.Message; throw; }
    }

    void MapRoutes(WebApplication app)
    {
        app.UseCors("AllowAll");

        app.Use(async (context, next) => // Only the phone port is gated: callers there must be on the shop's own network and, apart from GET /print, carry the pairing key.
        {
            if (!IsPhonePort(context)) { await next(); return; }
            if (!PhonePairing.IsLocalNetworkAddress(context.Connection.RemoteIpAddress))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { Error = "Only devices on the local network may print here." });
                return;
            }

            if (!(HttpMethods.IsGet(context.Request.Method) && context.Request.Path.Equals("/print", StringComparison.OrdinalIgnoreCase)) && !pairing.IsPaired(context.Request.Headers.Authorization)) // Only a paired phone may print on this PC's printers.
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { Error = "Missing or wrong pairing key. Scan the code in GARNOTIA Box settings again." });
                return;
            }
            await next();
        });

        app.MapGet("/print", (HttpContext context) => IsPhonePort(context)
            ? Results.Json(new { Ok = true, Paired = pairing.IsPaired(context.Request.Headers.Authorization) })
            : Results.Text("It works!"));

        app.MapPost("/print/bill", async (HttpContext context, RemotePrintRequest printRequest) =>
        {
            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(printRequest.Data));
                var billPrint = JsonConvert.DeserializeObject<BillPrint>(json)!;
                var fromPhone = IsPhonePort(context);
                if (fromPhone && !printers.IsKnownPrinter(billPrint.PrinterName)) return UnknownPrinter(billPrint.PrinterName);
                await host.PrintBill(billPrint);
                if (billPrint.OpenCashDrawer && !fromPhone) host.OpenCashDrawer(billPrint.PrinterName);
                return Results.Ok();
            }
            catch (Exception exception) { return Results.BadRequest(new { Error = exception.Message }); }
        });

        app.MapPost("/print/order", async (HttpContext context, RemotePrintRequest printRequest) =>
        {
            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(printRequest.Data));
                var orderPrint = JsonConvert.DeserializeObject<OrderPrint>(json)!;
                if (IsPhonePort(context) && !printers.IsKnownPrinter(orderPrint.PrinterName)) return UnknownPrinter(orderPrint.PrinterName);
                await host.PrintOrder(orderPrint);
                return Results.Ok();
            }
            catch (Exception exception) { return Results.BadRequest(new { Error = exception.Message }); }
        });
    }

    static bool IsPhonePort(HttpContext context) => context.Connection.LocalPort == WebServer.PhonePort;

    static IResult UnknownPrinter(string? printerName) => Results.BadRequest(new { Error = $"There is no printer named '{printerName}' on this computer." });
}
