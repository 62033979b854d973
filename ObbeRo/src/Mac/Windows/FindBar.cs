using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ObbeRo.Mac.Browser;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace ObbeRo.Mac.Windows;

// The Chrome find bar. The browser owns the search and reports how many matches there are and
// which one is active; this just shows that and sends the query.
internal sealed class FindBar : Border
{
    private readonly GarnotiaBrowser browser;

    private readonly TextBox text = new()
    {
        Watermark = "Find in page",
        Width = 260,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private readonly TextBlock matches = new()
    {
        Foreground = Form.Muted,
        VerticalAlignment = VerticalAlignment.Center,
        MinWidth = 90,
    };

    public FindBar(GarnotiaBrowser browser)
    {
        this.browser = browser;
        IsVisible = false;
        Background = Brushes.White;
        BorderBrush = Form.CardEdge;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(12, 6);
        browser.FindHandler = new Results(this);

        // Every keystroke starts a fresh search of the whole query, so the count always matches
        // what the box holds.
        text.TextChanged += (_, _) => Search(findNext: false, forward: true);
        text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter moves on to the next match and Shift+Enter back, the way a browser find
                // bar steps.
                Search(findNext: true, forward: !e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };

        var previous = Arrow("‹");
        previous.Click += (_, _) => Previous();
        AutomationProperties.SetName(previous, "Previous match");
        var next = Arrow("›");
        next.Click += (_, _) => Next();
        AutomationProperties.SetName(next, "Next match");
        var done = Form.WhiteButton("Done");
        done.Click += (_, _) => Close();

        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { text, matches, previous, next, done },
        };
    }

    private static Button Arrow(string glyph)
    {
        var button = Form.WhiteButton(glyph);
        button.MinWidth = 34;
        button.FontSize = 17;
        button.Padding = new Thickness(0, 0, 0, 2);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        return button;
    }

    // Shown over the page, above the chrome itself.
    public void Open()
    {
        IsVisible = true;
        // Focus moves to the bar here. Say so to the browser too, or it keeps taking the keys.
        browser.Cef?.GetHost().SetFocus(false);
        // Avalonia takes first responder for itself now and then, and these keys are sent at that
        // window, not at the Avalonia view, unless this is asked of AppKit directly.
        if (TopLevel.GetTopLevel(this)?.TryGetPlatformHandle() is IMacOSTopLevelPlatformHandle host)
            MakeFirstResponder(host.NSWindow, host.NSView);
        // Focus goes to the box only after the first responder has moved, so the keys reach the
        // box and not the browser.
        text.Focus();
        text.SelectAll();
        // Reopening with a query still in the box searches it again at once, since closing cleared
        // the highlights and the count.
        if (!string.IsNullOrEmpty(text.Text)) Search(findNext: false, forward: true);
    }

    public void Next() => Step(forward: true);
    public void Previous() => Step(forward: false);

    // Stepping while the bar is hidden only opens it; otherwise it moves to the next match in
    // the given direction.
    private void Step(bool forward)
    {
        if (!IsVisible) { Open(); return; }
        Search(findNext: true, forward: forward);
    }

    private void Close()
    {
        // Clearing the selection takes the highlights off the page, so nothing is left marked once
        // the bar is gone.
        browser.Cef?.GetHost().StopFinding(clearSelection: true);
        IsVisible = false;
        matches.Text = string.Empty;
        browser.Focus();
        // Avalonia focus and the browser's own focus are separate; both are handed back so typing
        // goes to the page again.
        browser.Cef?.GetHost().SetFocus(true);
    }

    private void Search(bool findNext, bool forward)
    {
        var host = browser.Cef?.GetHost();
        // With no browser yet there is nothing to search, and the bar leaves the count as it is.
        if (host is null) return;
        if (string.IsNullOrEmpty(text.Text))
        {
            host.StopFinding(clearSelection: true);
            matches.Text = string.Empty;
            return;
        }
        host.Find(text.Text, forward, matchCase: false, findNext);
    }

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint Selector(string name);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendBool(nint receiver, nint selector, nint argument);

    /// <summary>
    /// The BOOL that AppKit returns is ignored; if the call is refused, the keys simply go where
    /// they went before.
    /// </summary>
    private static void MakeFirstResponder(nint window, nint view) =>
        SendBool(window, Selector("makeFirstResponder:"), view);

    private void ShowCount(int active, int count)
    {
        // The browser reports the active match counting from 1, so a lone match reads "1 of 1".
        matches.Text = count == 0 ? "No matches" : $"{active} of {count}";
    }

    private sealed class Results : FindHandler
    {
        private readonly FindBar bar;

        public Results(FindBar bar) => this.bar = bar;

        protected override void OnFindResult(CefBrowser browser, int identifier, int count, CefRectangle selectionRect, int activeMatchOrdinal, bool finalUpdate)
        {
            // Partial counts arrive while the search is still running; only the last one is shown,
            // so the number doesn't jump about.
            if (!finalUpdate) return;
            // Results come on a CEF thread, and the text block may only be touched on the UI
            // thread.
            Dispatcher.UIThread.Post(() => bar.ShowCount(activeMatchOrdinal, count));
        }
    }
}
