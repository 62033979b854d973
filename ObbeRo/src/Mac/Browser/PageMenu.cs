/*
 * Replaces the browser's right-click menu with a fixed one. Cut, Copy and Paste appear only when
 * the clicked element allows them, and Refresh, Go Back and Go Forward always appear. Chosen items
 * are dispatched by command id to the frame or the browser.
 */
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace ObbeRo.Mac.Browser;

internal sealed class PageMenu : ContextMenuHandler
{
    /// <summary>
    /// OnContextMenuCommand matches clicks against these ids, so each one must stay distinct.
    /// </summary>
    private const int Refresh = 6846;
    private const int GoBack = 6848;
    private const int GoForward = 6849;
    private const int Cut = 6850;
    private const int Copy = 6851;
    private const int Paste = 6852;

    protected override void OnBeforeContextMenu(
        CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
    {
        // Clearing first drops every default entry, so only the items added below are shown.
        model.Clear();
        if (state.EditState.HasFlag(CefContextMenuEditStateFlags.CanCut))
            model.AddItem(Cut, "Cut");
        if (state.EditState.HasFlag(CefContextMenuEditStateFlags.CanCopy))
            model.AddItem(Copy, "Copy");
        if (state.EditState.HasFlag(CefContextMenuEditStateFlags.CanPaste))
            model.AddItem(Paste, "Paste");

        // The separator goes in only after at least one edit item. For example, read-only selected
        // text gives Copy, then a separator, then the three navigation items.
        if (model.Count > 0)
            model.AddSeparator();

        model.AddItem(Refresh, "Refresh");
        model.AddItem(GoBack, "Go Back");
        model.AddItem(GoForward, "Go Forward");
    }

    protected override bool OnContextMenuCommand(
        CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
    {
        switch (commandId)
        {
            case Cut:
                frame.Cut();
                return true;
            case Copy:
                frame.Copy();
                return true;
            case Paste:
                frame.Paste();
                return true;
            case Refresh:
                browser.Reload();
                return true;
            case GoBack:
                browser.GoBack();
                return true;
            case GoForward:
                browser.GoForward();
                return true;
            // Returning false for any id not listed here leaves that command to the browser.
            default:
                return false;
        }
    }
}
