/*
 * Downloads an update package into a ".part" file next to the target, retrying transient failures
 * and resuming an interrupted copy, then checks its SHA-256 before moving it into place. Fetch
 * runs the retry loop and the final check, while FetchRest makes one HTTP request and either
 * completes the part or throws so Fetch can try again. The part file and its ".etag" marker
 * persist between attempts and between calls: the marker lets a later request resume with a Range
 * header, and Discard removes both so the next attempt starts from byte zero.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ObbeRo.Core.Updates
{
    /// <summary>Copies an update feed entry to disk, continuing where an earlier copy stopped and checking what arrives is what the feed promised.</summary>
    public static class UpdateDownload
    {
        /// <summary>How long the download may go without receiving anything before it is given up.</summary>
        public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(1);
        /// <summary>
        /// With the defaults, a download that keeps failing is tried five times with four 30-second
        /// waits between tries.
        /// </summary>
        const int Attempts = 5;
        static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

        public static async Task Fetch(string url, string file, string? sha256, TimeSpan? idleLimit = null, int attempts = Attempts)
        {
            var partial = file + ".part";
            // The loop has no condition and ends only on success; on the last attempt, or for any
            // other exception type, the filter fails and the exception reaches the caller.
            for (var attempt = 1; ; attempt++)
            {
                try { await FetchRest(url, partial, idleLimit ?? IdleLimit).ConfigureAwait(false); break; }
                catch (Exception exception) when (attempt < attempts && exception is IOException or HttpRequestException or TimeoutException)
                { await Task.Delay(RetryAfter).ConfigureAwait(false); }
            }
            // A null or empty hash skips verification; the comparison ignores case because
            // Convert.ToHexString returns uppercase hex.
            if (!string.IsNullOrEmpty(sha256) && !Sha256Of(partial).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                Discard(partial);
                throw new InvalidDataException("The download does not match the update feed.");
            }
            File.Move(partial, file, true);
            // The marker is no longer needed once the part has become the final file.
            TryDelete(partial + ".etag");
        }

        /// <summary>Fetches the rest of one copy and leaves the partial file short only when it stopped short.</summary>
        /// <remarks>
        /// The idle limit is renewed after every chunk written, so only a stall, not a long download, ends in a <see cref="TimeoutException"/>.
        /// </remarks>
        static async Task FetchRest(string url, string partial, TimeSpan idleLimit)
        {
            var etagFile = partial + ".etag";
            // A part without its marker cannot be matched to a copy on the server, so it is
            // fetched again from zero and FileMode.Create overwrites it.
            var resumeFrom = File.Exists(partial) && File.Exists(etagFile) ? new FileInfo(partial).Length : 0L;
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (resumeFrom > 0)
            {
                request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                // If the stored ETag no longer matches, the server sends the whole file with 200,
                // which the code below treats as a fresh copy.
                request.Headers.TryAddWithoutValidation("If-Range", File.ReadAllText(etagFile));
            }
            using var idleTimeout = new CancellationTokenSource(idleLimit);
            try
            {
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idleTimeout.Token).ConfigureAwait(false);
                // For example, with a 1000-byte part and a server reporting a 1000-byte file, a
                // 416 means nothing is left to fetch.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // The part already holds the whole file.
                    if (response.Content.Headers.ContentRange?.Length == resumeFrom)
                        return;
                    Discard(partial);
                    throw new IOException("The server's file is shorter than the part downloaded; starting again.");
                }
                response.EnsureSuccessStatusCode();
                var continuing = response.StatusCode == HttpStatusCode.PartialContent;
                // A 206 response must start exactly at the current part length, or the appended
                // bytes would be misplaced.
                if (continuing && response.Content.Headers.ContentRange?.From != resumeFrom)
                {
                    Discard(partial);
                    throw new IOException("The server did not continue where the download stopped; starting again.");
                }
                // For a 206 response the full size comes from Content-Range, otherwise from
                // Content-Length.
                var totalBytes = (continuing ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength)
                    ?? throw new InvalidDataException("The server did not say how big the update is.");
                if (!continuing)
                {
                    // Only a strong ETag is saved, since it is the value later sent in If-Range.
                    if (response.Headers.ETag is { IsWeak: false } tag) File.WriteAllText(etagFile, tag.Tag);
                    else TryDelete(etagFile);
                }
                using (var source = await response.Content.ReadAsStreamAsync(idleTimeout.Token).ConfigureAwait(false))
                using (var destination = new FileStream(partial, continuing ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    // CancelAfter restarts the countdown, so the time spent waiting for headers
                    // does not count against the body.
                    idleTimeout.CancelAfter(idleLimit);
                    while (await source.ReadAsync(buffer, idleTimeout.Token).ConfigureAwait(false) is var read and > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                        idleTimeout.CancelAfter(idleLimit);
                    }
                }
                // A short part makes Fetch retry, and that retry resumes from the current length
                // when the marker exists.
                var downloaded = new FileInfo(partial).Length;
                if (downloaded != totalBytes)
                    throw new IOException($"Downloaded {downloaded} of {totalBytes} bytes.");
            }
            catch (OperationCanceledException) when (idleTimeout.IsCancellationRequested)
            { throw new TimeoutException($"Nothing arrived for {idleLimit.TotalSeconds:0} seconds."); }
        }

        public static string Sha256Of(string path)
        {
            using var algorithm = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(algorithm.ComputeHash(stream));
        }

        /// <summary>Drops a partial file and the marker recording which copy of the package it carried.</summary>
        static void Discard(string partial)
        { TryDelete(partial); TryDelete(partial + ".etag"); }

        /// <summary>Best effort.</summary>
        static void TryDelete(string file)
        { try { File.Delete(file); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }
}
