/*
 * Checks how ReceiptFileDestination picks a PDF path for a saved receipt and logs where each
 * receipt went. Reserve builds the file name from a title and a document number inside a temporary
 * folder. Record and RecordSpooled append lines to a diagnostics log found through
 * XDG_CONFIG_HOME, so that test points the variable at a temporary folder and restores it
 * afterwards.
 */
using ObbeRo.Core.Models;
using Printing.Classes.Print;
using Xunit;

namespace ObbeRo.Tests.PrintingClasses;

// It sets XDG_CONFIG_HOME for the whole process, so it shares the Mac tests' collection, which write diagnostics there.
[Collection("Mac app")]
public class ReceiptFileDestinationTests
{
    [Fact]
    public void Reserve_SanitizesTheNameAndNeverReusesAnExistingFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The slash in the number becomes a dash. Once a file exists at the first path, the
            // next call adds " (2)" and does not reuse it. A blank title with an empty number
            // gives the bare default title.
            var first = ReceiptFileDestination.Reserve(folder, "GARNOTIA Receipt", "12/A");
            File.WriteAllText(first, "");
            var second = ReceiptFileDestination.Reserve(folder, "GARNOTIA Receipt", "12/A");

            Assert.Equal(Path.Combine(folder, "GARNOTIA Receipt 12-A.pdf"), first);
            Assert.Equal(Path.Combine(folder, "GARNOTIA Receipt 12-A (2).pdf"), second);
            Assert.Equal(Path.Combine(folder, "GARNOTIA Receipt.pdf"), ReceiptFileDestination.Reserve(folder, " ", ""));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Record_AppendsFileAndSpoolerLinesToTheDiagnosticsLog()
    {
        // Application data lives under XDG_CONFIG_HOME on Linux.
        var home = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            var bill = new BillPrint { PrinterName = "Front" };
            // Each record is one line ending in pipe-separated fields: printer, destination and
            // template, then either the saved path and byte count or the spooler's free-text
            // detail.
            ReceiptFileDestination.Record(bill, "thermal-fiscal-v1", "/tmp/r.pdf", 1234);
            ReceiptFileDestination.RecordSpooled(bill, "a4-v1", "roll=204x300pt");

            var lines = File.ReadAllLines(Path.Combine(home, "ObbeRo", "receipt-print-diagnostics.log"));
            Assert.Contains(lines, l => l.EndsWith(" | printer=Front | destination=file | template=thermal-fiscal-v1 | saved=/tmp/r.pdf | bytes=1234"));
            Assert.Contains(lines, l => l.EndsWith(" | printer=Front | destination=spooler | template=a4-v1 | roll=204x300pt"));
        }
        finally
        {
            // The previous value is restored even when it was null, so later tests in the shared
            // collection do not write into the deleted folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(home, true);
        }
    }
}
