/*
 * Turns three key chords into app actions. Find and home are posted to the UI thread, and the key
 * press is consumed.
 */
using System;
using Avalonia.Threading;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// Ctrl+F asks for find, and Ctrl+H or Cmd+Shift+H for the home page.
/// </summary>
internal sealed class PageKeys : KeyboardHandler
{
    public PageKeys(Action find, Action home)
    {
        this.find = find;
        this.home = home;
    }

    protected override bool OnPreKeyEvent(
        CefBrowser browser, CefKeyEvent keyEvent, IntPtr os_event, out bool isKeyboardShortcut)
    {
        isKeyboardShortcut = false;

        // Only raw key-down events are checked, so key-up and char events pass through and each
        // press fires at most once.
        if (keyEvent.EventType != CefKeyEventType.RawKeyDown)
            return false;

        // These are the virtual key codes for the F and H letter keys.
        const int KeyF = 0x46;
        const int KeyH = 0x48;

        bool command = keyEvent.Modifiers.HasFlag(CefEventFlags.CommandDown);
        bool control = keyEvent.Modifiers.HasFlag(CefEventFlags.ControlDown);
        bool shift = keyEvent.Modifiers.HasFlag(CefEventFlags.ShiftDown);

        // Ctrl+H and Ctrl+F match whether or not Shift is held, but never while Command is down.
        Action? action = keyEvent.WindowsKeyCode switch
        {
            KeyF when control && !command => find,
            KeyH when control && !command => home,
            KeyH when command && shift && !control => home,
            _ => null
        };

        // Run after the key event, not inside it.
        if (action != null)
            Dispatcher.UIThread.Post(action);
        // True consumes the key, so the page never sees the shortcut.
        return action != null;
    }

    private readonly Action find;
    private readonly Action home;
}
