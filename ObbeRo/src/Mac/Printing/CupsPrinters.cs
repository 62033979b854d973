using System.Net;
using System.Text.RegularExpressions;
using ObbeRo.Core.Printing;

namespace ObbeRo.Mac.Printing;

/// <summary>
/// The Mac's printers, told by CUPS: what is set up to print, what it is really
/// called, and where its receipt printer sits. These are the only names that mean
/// something here; names carried over from another machine are not.
/// </summary>
internal sealed class CupsPrinters(Func<string> virtualWriterPatterns) : IPrinterFacts
{
    /// <summary>
    /// Absolute paths, so the tools run do not depend on the PATH the app was started with.
    /// </summary>
    private const string Lpstat = "/usr/bin/lpstat";
    private const string Lpoptions = "/usr/bin/lpoptions";
    public const string DefaultVirtualWriterPatterns = "cups-pdf,PDF Writer,Save as PDF,Microsoft Print to PDF,Print to PDF";

    // One answer takes several runs of lpstat, so the whole answer is read once and
    // kept for a moment.
    private static readonly TimeSpan SnapshotLife = TimeSpan.FromSeconds(3);
    private Snapshot? snapshot;
    private readonly object gate = new();

    /// <summary>Every printer on this Mac, named the way the Mac names them.</summary>
    public IReadOnlyList<Queue> Queues() => Current().Queues;

    /// <summary>The printers that will take a job, at a glance.</summary>
    public IReadOnlyList<Queue> Offered() => [.. Queues().Where(q => q.AcceptsJobs)];

    /// <summary>
    /// Null when no queue matches by name or by description; callers treat that as "no such
    /// printer".
    /// </summary>
    public string? QueueFor(string printerName) => Find(printerName)?.Name;

    public string DefaultPrinterName()
    {
        try
        {
            var result = ProcessRunner.Run(Lpstat, ["-d"]);
            // Takes the first non-blank word after "destination:", so an answer with no default
            // gives an empty name.
            var match = Regex.Match(result.Output, @"destination:\s*(\S+)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public IReadOnlyList<string> InstalledPrinters() => [.. Queues()
        .SelectMany(q => new[] { q.Name, q.Description })
        .Distinct(StringComparer.OrdinalIgnoreCase)];

    public IReadOnlyList<string> NamesOf(string printerName)
    {
        var queue = Find(printerName);
        // An unknown printer still answers with its own name, so the list is never empty.
        return queue is null
            ? [printerName]
            : [.. new[] { printerName, queue.Name, queue.Description }
                .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public bool TryGetRawEndpoint(string printerName, out IPEndPoint? endpoint)
    {
        endpoint = null;
        var queue = Find(printerName);
        var match = queue is null
            ? Match.Empty
            : Regex.Match(queue.DeviceUri, @"^socket://([^/:]+)(?::(\d+))?/?$");
        if (!match.Success || !IPAddress.TryParse(match.Groups[1].Value, out var address))
        {
            return false;
        }

        // With no port in the URI, 9100 is used.
        var port = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 9100;
        endpoint = new IPEndPoint(address, port);
        return true;
    }

    /// <summary>
    /// True when the queue sends its job to nothing at all — cups-pdf, or any
    /// virtual printer that has no driver and no make-and-model to report. The
    /// patterns are kept as a backstop for one that has both.
    /// </summary>
    public bool IsVirtualWriter(string printerName)
    {
        var queue = Find(printerName);
        // Both must be empty: a queue with a device but no model, or a model but no device, falls
        // through to the patterns.
        if (queue is not null && queue.DeviceUri.Length == 0
            && MakeAndModel(queue).Length == 0)
        {
            return true;
        }

        return IsKnownVirtualWriter(printerName);
    }

    public bool IsKnownVirtualWriter(string printerName)
    {
        var queue = Find(printerName);
        // An unknown printer is matched by its name; a known one by device URI and model, so
        // renaming a queue does not hide a writer.
        var described = queue is null ? printerName : queue.DeviceUri + ' ' + MakeAndModel(queue);
        // The patterns are read on every call, so a changed setting counts at once.
        var patterns = PrintConfiguration.SplitPatterns(virtualWriterPatterns());
        return patterns.Any(pattern =>
            described.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private Queue? Find(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        var queues = Queues();
        // The queue name wins over the description; a description is tried only when no name
        // matches.
        return queues.FirstOrDefault(q => string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase))
               ?? queues.FirstOrDefault(q => string.Equals(q.Description, printerName, StringComparison.OrdinalIgnoreCase));
    }

    private Snapshot Current()
    {
        lock (gate)
        {
            // Takes a fresh snapshot once three seconds have passed, so several calls for one
            // answer share the same reading.
            if (snapshot is null || DateTime.UtcNow - snapshot.TakenAt > SnapshotLife)
            {
                snapshot = Take();
            }

            return snapshot;
        }
    }

    private static Snapshot Take()
    {
        try
        {
            var all = ProcessRunner.Run(Lpstat, ["-l", "-p"]);

            var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each lpstat run has to succeed for the queues to be listed; a throw from any of them
            // lands in the catch and gives an empty snapshot.
            foreach (Match match in Regex.Matches(
                ProcessRunner.Run(Lpstat, ["-v"]).Output,
                @"^device for (\S+):\s*(\S+)", RegexOptions.Multiline))
            {
                // A queue listed twice keeps the last device given.
                devices[match.Groups[1].Value] = match.Groups[2].Value;
            }

            var refusing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in Regex.Matches(
                ProcessRunner.Run(Lpstat, ["-a"]).Output,
                @"^(\S+) not accepting", RegexOptions.Multiline))
            {
                refusing.Add(match.Groups[1].Value);
            }

            var queues = new List<Queue>();
            string? pending = null;
            foreach (var line in all.Output.Split('\n'))
            {
                // A header closes the queue before it; a queue with no Description line is named
                // after itself.
                var header = Regex.Match(line, @"^printer (\S+) ");
                if (header.Success)
                {
                    if (pending is not null)
                    {
                        Add(pending, pending);
                    }

                    pending = header.Groups[1].Value;
                    continue;
                }

                var description = Regex.Match(line, @"^\s+Description:\s*(.*)$");
                // A Description line before any header, or after the queue has been added, is
                // ignored.
                if (description.Success && pending is not null)
                {
                    var text = description.Groups[1].Value.Trim();
                    // A blank description falls back to the queue name, so Description is never
                    // empty.
                    Add(pending, text.Length > 0 ? text : pending);
                    pending = null;
                }
            }

            // The last queue has no following header to close it.
            if (pending is not null)
            {
                Add(pending, pending);
            }

            // Logs only when lpstat failed and found nothing; zero printers with a clean exit
            // stays silent.
            if (queues.Count == 0 && !all.Succeeded)
            {
                // A Mac with nothing installed is not an error — it is a Mac with no
                // printers yet. A lpstat that will not answer at all is one.
                ReceiptFileDestination.AppendDiagnostic(
                    $"{DateTime.Now:s} | lpstat found no printers | exit {all.ExitCode} | {all.Error.Trim()}");
            }

            return new Snapshot
            {
                TakenAt = DateTime.UtcNow,
                Queues = queues,
            };
            void Add(string queueName, string description)
            {
                queues.Add(new Queue(queueName, description,
                    devices.TryGetValue(queueName, out var device) ? device : string.Empty,
                    AcceptsJobs: !refusing.Contains(queueName)));
            }
        }
        catch (Exception ex)
        {
            ReceiptFileDestination.AppendDiagnostic(
                $"{DateTime.Now:s} | printers could not be listed | {ex.Message}");
            // An empty snapshot still carries a time, so a failing lpstat is not rerun on every
            // call within three seconds.
            return new Snapshot { TakenAt = DateTime.UtcNow };
        }
    }

    private string MakeAndModel(Queue queue)
    {
        // The model cache lives on the snapshot, so it is cleared whenever the snapshot is taken
        // again.
        var snap = Current();
        lock (snap.MakeAndModel)
        {
            if (snap.MakeAndModel.TryGetValue(queue.Name, out var cached))
            {
                return cached;
            }
        }

        // lpoptions runs outside the lock; two callers may both ask for the same model, and the
        // later answer stands.
        string model;
        try
        {
            var match = Regex.Match(
                ProcessRunner.Run(Lpoptions, ["-p", queue.Name]).Output,
                @"printer-make-and-model=(?:'([^']*)'|(\S+))");
            // Only one group matches, quoted or bare, so joining them gives whichever value was
            // found.
            model = match.Success ? match.Groups[1].Value + match.Groups[2].Value : string.Empty;
        }
        catch (Exception)
        {
            model = string.Empty;
        }

        lock (snap.MakeAndModel)
        {
            snap.MakeAndModel[queue.Name] = model;
        }

        return model;
    }

    /// <summary>One printer exactly as CUPS calls it, and where it sends the job.</summary>
    internal sealed record Queue(string Name, string Description, string DeviceUri, bool AcceptsJobs);

    /// <summary>
    /// Held whole and replaced whole, so readers never see queues from one reading mixed with
    /// another.
    /// </summary>
    private sealed class Snapshot
    {
        public DateTime TakenAt { get; init; }
        public IReadOnlyList<Queue> Queues { get; init; } = [];
        public Dictionary<string, string> MakeAndModel { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
