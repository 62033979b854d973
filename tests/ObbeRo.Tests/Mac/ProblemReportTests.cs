using Avalonia.Headless.XUnit;
using ObbeRo.Mac;

using Xunit;

namespace ObbeRo.Tests.Mac;

[Collection("Mac app")]
public class ProblemReportTests
{
    [AvaloniaFact]
    public void AnUnhandledErrorNoticeWaitsForACrashReportToGoWith()
    {
        var reports = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "DiagnosticReports");
        Directory.CreateDirectory(reports);
        ProblemReport.NoteUnhandled(new InvalidOperationException("till crashed"));
        var notice = Path.Combine(MacPaths.Support, "last-unhandled-error.txt");

        ProblemReport.SendCrashesSinceLastLaunch();

        Assert.Contains("till crashed", File.ReadAllText(notice));
    }
}
