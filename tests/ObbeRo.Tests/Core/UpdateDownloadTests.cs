/*
 * Tests how UpdateDownload.Fetch resumes an interrupted download. A ".part" file with the first
 * 40,000 bytes and a ".part.etag" file with the tag play the earlier attempt, and ServeOnce
 * answers exactly one HTTP request. Fetch must ask for the rest by Range and check the SHA-256 of
 * the whole package. On a match, only the final file is left; on a mismatch, it throws
 * InvalidDataException and keeps neither file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ObbeRo.Core.Updates;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class UpdateDownloadTests
{
    /// <summary>
    /// The package is 100,000 bytes of i × 7 cut to a byte, so the content varies and joining the
    /// pieces at the wrong offset would change the hash.
    /// </summary>
    static readonly byte[] Package = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray();
    const string Tag = "\"v1\"";

    /// <summary>Serves the package once, honouring a Range that names its ETag, and reports the Range asked for.</summary>
    static (string Url, Task<string?> Range) ServeOnce()
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var range = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var asked = context.Request.Headers["Range"];
            // The server resumes only when If-Range equals the tag. For example, "bytes=40000-"
            // loses its prefix and trailing '-' and gives 40000. Any other request gets the whole
            // file from 0.
            var from = asked is not null && context.Request.Headers["If-Range"] == Tag ? int.Parse(asked["bytes=".Length..].TrimEnd('-')) : 0;
            context.Response.Headers["ETag"] = Tag;
            if (from > 0)
            {
                context.Response.StatusCode = 206;
                // With a resume point of 40000 this reads "bytes 40000-99999/100000".
                context.Response.Headers["Content-Range"] = $"bytes {from}-{Package.Length - 1}/{Package.Length}";
            }
            context.Response.ContentLength64 = Package.Length - from;
            await context.Response.OutputStream.WriteAsync(Package.AsMemory(from));
            context.Response.Close();
            // The listener stops after its one request, which also frees the port.
            listener.Stop();
            return asked;
        });
        return ($"http://127.0.0.1:{port}/update.zip", range);
    }

    static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The OS hands out a free port, and the probe releases it when disposed, so HttpListener
        // can then bind it.
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    static string StoppedHalfway()
    {
        var file = TestFiles.NewPath("update.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file + ".part", Package[..40_000]);
        File.WriteAllText(file + ".part.etag", Tag);
        return file;
    }

    [Fact]
    public async Task ADownloadThatStoppedContinuesWhereItStopped()
    {
        var file = StoppedHalfway();
        var (url, range) = ServeOnce();

        // The expected hash is the lowercase hex SHA-256 of the complete package.
        await UpdateDownload.Fetch(url, file, Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant());

        Assert.Equal("bytes=40000-", await range);
        Assert.Equal(Package, File.ReadAllBytes(file));
        Assert.False(File.Exists(file + ".part"));
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchTheFeedIsThrownAway()
    {
        var file = StoppedHalfway();
        var (url, _) = ServeOnce();

        // A 64-character hex string that does not match the package's hash makes the check fail
        // after the download.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownload.Fetch(url, file, new string('0', 64)));

        Assert.False(File.Exists(file));
        Assert.False(File.Exists(file + ".part"));
    }
}
