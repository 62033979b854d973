using System.Net;
using System.Net.Sockets;
using ObbeRo.Core.Printing;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class RawNetworkPrinterTests
{
    [Fact]
    public async Task EveryByteReachesThePrinterInOrder()
    {
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var received = Task.Run(async () =>
        {
            using var connection = await printer.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await connection.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });
        var payload = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

        RawNetworkPrinter.Send((IPEndPoint)printer.LocalEndpoint, payload, chunkSize: 1000, chunkDelayMs: 1);

        Assert.Equal(payload, await received.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void APrinterThatIsNotListeningFailsTheJob()
    {
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var endpoint = (IPEndPoint)closed.LocalEndpoint;
        closed.Stop();

        Assert.ThrowsAny<SocketException>(() => RawNetworkPrinter.Send(endpoint, [1, 2, 3], 1024, 0));
    }
}
