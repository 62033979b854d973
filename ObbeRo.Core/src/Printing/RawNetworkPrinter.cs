using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ObbeRo.Core.Printing;

/// <summary>
/// Direct ESC/POS transport for receipt printers that expose their raw port (TCP 9100) instead of behaving like a
/// legacy spooler queue.
///
/// Chunking and write delays are caller-supplied per-printer settings and are never redefined here. Connections
/// to one printer are serialized so a kitchen ticket can never interleave with a receipt.
/// </summary>
public static class RawNetworkPrinter
{
    public const int DefaultConnectTimeoutMs = 5_000;
    private const int SendTimeoutMs = 30_000;
    private const int DrainMs = 250;
    private const int EndpointWaitMs = 60_000;

    /// <summary>
    /// Gates are keyed by the endpoint text, so two jobs to the same address and port wait on one
    /// semaphore; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static void Send(IPEndPoint endpoint, byte[] payload, int chunkSize, int chunkDelayMs,
        int connectTimeoutMs = DefaultConnectTimeoutMs)
    {
        if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
        // An empty or null payload returns without connecting, so nothing reaches the printer and
        // no gate is taken.
        if (payload == null || payload.Length == 0) return;
        // A zero or negative chunk size falls back to 1024-byte chunks.
        if (chunkSize <= 0) chunkSize = 1024;

        var gate = Gates.GetOrAdd(endpoint.ToString(), _ => new SemaphoreSlim(1, 1));
        // A job waits up to 60 seconds behind the one before it and then fails rather than
        // queueing forever.
        if (!gate.Wait(EndpointWaitMs))
        {
            throw new IOException($"Timed out waiting for the printer at {endpoint} to finish an earlier job.");
        }

        try
        {
            SendExclusive(endpoint, payload, chunkSize, chunkDelayMs, connectTimeoutMs);
        }
        finally
        {
            // Released in finally so a failed connect or write never leaves the printer locked for
            // later jobs.
            gate.Release();
        }
    }

    private static void SendExclusive(IPEndPoint endpoint, byte[] payload, int chunkSize, int chunkDelayMs,
        int connectTimeoutMs)
    {
        using var client = new TcpClient(endpoint.AddressFamily)
        {
            NoDelay = true,
            SendBufferSize = Math.Max(chunkSize, 512),
            SendTimeout = SendTimeoutMs,
            LingerState = new LingerOption(true, 5)
        };

        Connect(client, endpoint, connectTimeoutMs);

        using var stream = client.GetStream();
        for (int offset = 0; offset < payload.Length; offset += chunkSize)
        {
            int length = Math.Min(chunkSize, payload.Length - offset);
            stream.Write(payload, offset, length);
            // Each chunk is flushed before the delay, so the pause falls between bytes on the
            // wire.
            stream.Flush();
            if (chunkDelayMs > 0) Thread.Sleep(chunkDelayMs);
        }

        // Allow the printer's receive buffer to drain before the connection closes.
        // Closing immediately after the last byte can discard data still queued locally.
        Thread.Sleep(DrainMs);
    }

    private static void Connect(TcpClient client, IPEndPoint endpoint, int connectTimeoutMs)
    {
        // The connect is bounded by the timeout; the default is 5 seconds.
        var result = client.BeginConnect(endpoint.Address, endpoint.Port, null, null);
        if (!result.AsyncWaitHandle.WaitOne(connectTimeoutMs, exitContext: false))
        {
            throw new IOException($"Timed out connecting to printer at {endpoint}.");
        }

        client.EndConnect(result);
    }
}
