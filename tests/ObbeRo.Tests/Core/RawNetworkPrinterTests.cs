/*
 * Checks that RawNetworkPrinter.Send throws a SocketException when nothing is listening at the
 * endpoint.
 */
using System.Net;
using System.Net.Sockets;
using ObbeRo.Core.Printing;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class RawNetworkPrinterTests
{
    [Fact]
    public void APrinterThatIsNotListeningFailsTheJob()
    {
        // Binding port 0 and then stopping leaves a loopback port that was just free and now has
        // no listener.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var endpoint = (IPEndPoint)closed.LocalEndpoint;
        closed.Stop();

        Assert.ThrowsAny<SocketException>(() => RawNetworkPrinter.Send(endpoint, [1, 2, 3], 1024, 0));
    }
}
