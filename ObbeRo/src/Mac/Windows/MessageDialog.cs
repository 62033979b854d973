/*
 * Shows a fixed-width modal window with a bold title, wrapped text and a button footer, and
 * reports which button closed it. Tell shows a single OK button, while Ask shows a no button
 * followed by a yes button. The result stays false unless a button sets it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Threading.Tasks;
using Xilium.CefGlue;
using ObbeRo.Mac.Browser;
using ObbeRo.Core;
using ObbeRo.Mac;

namespace ObbeRo.Mac.Windows;

internal static class MessageDialog
{
    public static Task<bool> Tell(Window owner, string title, string text)
        => Show(owner, title, text, ask: false);

    public static Task<bool> Ask(Window owner, string title, string text,
        string yes = "OK", string no = "Cancel", bool noIsDefault = false)
        => Show(owner, title, text, ask: true, yes, no, noIsDefault);

    private static async Task<bool> Show(Window owner, string title, string text,
        bool ask, string yes = "OK", string no = "Cancel", bool noIsDefault = false)
    {
        var answer = false;
        // This is assigned further down; the click handlers read it only when clicked, and by then
        // it holds the window.
        Window dialog = null!;
        Button Answer(Button button, bool value, bool isCancel)
        {
            button.IsCancel = isCancel;
            // Each button records its value and then closes the window, which lets the awaited
            // ShowDialog return that answer.
            button.Click += (_, _) => { answer = value; dialog.Close(); };
            return button;
        }
        // When noIsDefault is set, the main style moves to the no button. The no button is the
        // cancel button, so Escape answers false in Ask, while Tell's single OK button answers
        // true.
        var buttons = ask
            ? new[] { Answer(noIsDefault ? Form.MainButton(no) : Form.WhiteButton(no), false, true),
                      Answer(noIsDefault ? Form.WhiteButton(yes) : Form.MainButton(yes), true, false) }
            : new[] { Answer(Form.MainButton("OK"), true, true) };
        var label = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap }
            }
        };
        var footer = Form.Footer(null, buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        dialog = new Window
        {
            Title = "",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = Form.PageBackground,
            Content = new global::Avalonia.Controls.DockPanel { Children = { footer, label } }
        };
        await dialog.ShowDialog(owner);
        return answer;
    }
}
