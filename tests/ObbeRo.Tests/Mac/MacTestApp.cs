using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ObbeRo.Mac;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ObbeRo.Tests.Mac.MacTestApp))]

namespace ObbeRo.Tests.Mac;

/// <summary>The Mac app on Avalonia's headless platform, its settings in a home folder of its own.</summary>
public static class MacTestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateTempSubdirectory("obbero-mac-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // The diagnostics log goes to the application-data folder, which must exist to be named.
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        MacServices.ReadIdentity();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public static T[] Find<T>(ILogical root) where T : ILogical => root.GetLogicalDescendants().OfType<T>().ToArray();

    public static void Click(ILogical root, string content)
    {
        Find<Button>(root).First(button => Equals(button.Content, content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The one dialog open over the window, and all it says.</summary>
    public static (Window Dialog, string Text) Dialog(Window owner)
    {
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.Single(owner.OwnedWindows);
        return (dialog, string.Join("\n", Find<TextBlock>(dialog).Select(block => block.Text)));
    }
}
