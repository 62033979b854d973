using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObbeRo.Mac.Windows;

// The parts of a settings window the two of them share: the card rows, grouped in white cards on
// the page's grey ground, and the white action bar at the foot.
// Each factory returns one new control, so the same thing can't be shared between two places.
internal static class Form
{
    /// <summary>
    /// The row lines its buttons up at the right, in the order given, with none if none are given.
    /// </summary>
    public static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    // A titled group of rows; between them there's a thin divider and the card edges are the outer
    // ones. The note, when there is one, sits under the card in the muted grey.
    public static Control Group(string title, Control[] rows, string note = null)
    {
        var inner = new StackPanel();
        for (var index = 0; index < rows.Length; index++)
        {
            // The last row gets no bottom line, because the card's own edge closes it off there.
            var last = index == rows.Length - 1;
            inner.Children.Add(new Border
            {
                Child = rows[index],
                BorderBrush = RowLine,
                BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
                Padding = new Thickness(14, 10),
            });
        }

        var block = new StackPanel { Spacing = 6 };
        // The small left inset lines the title up with the rounded corner of the card under it.
        block.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 0, 0, 0) });
        block.Children.Add(new Border
        {
            Background = CardBackground,
            BorderBrush = CardEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = inner,
        });
        if (note is not null)
            block.Children.Add(new TextBlock { Text = note, Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 0, 0) });
        return block;
    }

    public static Control Row(string label, Control control, TextBlock detail = null)
    {
        var names = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (detail is not null) names.Children.Add(detail);

        // Centring the control here changes the control that was passed in, so its own vertical
        // alignment is lost.
        control.VerticalAlignment = VerticalAlignment.Center;
        // The label takes the width that is left and wraps in it; the control keeps its natural
        // width at the right.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        Grid.SetColumn(control, 1);
        row.Children.Add(names);
        row.Children.Add(control);
        return row;
    }

    public static TextBlock Detail(string text = "") => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
    };

    public static ToggleSwitch Switch(string name)
    {
        // Null on and off content drops the On and Off words, and a zero MinWidth lets the switch
        // be as narrow as its track.
        var toggle = new ToggleSwitch { OnContent = null, OffContent = null, MinWidth = 0 };
        AutomationProperties.SetName(toggle, name);
        return toggle;
    }

    // A pill of buttons inside one box. Toggling a ToggleButton doesn't untoggle the others, so
    // the group has to say so; a click puts the chosen one back and then fires the handler.
    public static Border Segments(string[] labels, int chosen, System.Action<int> choose, out ToggleButton[] segments)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var buttons = new ToggleButton[labels.Length];
        for (var index = 0; index < labels.Length; index++)
        {
            // The index is copied so each click handler keeps its own segment, not the loop's
            // final count.
            var at = index;
            var segment = new ToggleButton
            {
                Content = labels[index],
                IsChecked = index == chosen,
                Background = Brushes.Transparent,
                Foreground = Ink,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(18, 4),
            };
            // A checked toggle is dark by default, and its theme resource is what paints it.
            segment.Resources["ToggleButtonBackgroundChecked"] = Brushes.White;
            // The hover and pressed states need the same keys, or a checked segment turns dark
            // while the pointer is over it.
            segment.Resources["ToggleButtonBackgroundCheckedPointerOver"] = Brushes.White;
            segment.Resources["ToggleButtonBackgroundCheckedPressed"] = Brushes.White;
            segment.Resources["ToggleButtonForegroundChecked"] = Ink;
            segment.Resources["ToggleButtonForegroundCheckedPointerOver"] = Ink;
            segment.Resources["ToggleButtonForegroundCheckedPressed"] = Ink;
            segment.Click += (_, _) =>
            {
                // Clicking a toggle flips it, so even the one already chosen would go unchecked;
                // setting every segment here keeps exactly one checked.
                for (var other = 0; other < buttons.Length; other++) buttons[other].IsChecked = other == at;
                choose(at);
            };
            buttons[index] = segment;
            row.Children.Add(segment);
        }

        // The caller gets the buttons so it can change the choice later without a click.
        segments = buttons;
        return new Border
        {
            Background = FooterBackground,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = row,
        };
    }

    // A label and its control one under the other, for a control that can't be put beside the
    // label: a slider between two ends of its scale, say.
    public static Control StackedRow(string label, Control control, TextBlock detail = null)
    {
        var block = new StackPanel { Spacing = 6 };
        block.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (detail is not null) block.Children.Add(detail);
        block.Children.Add(control);
        return block;
    }

    // Closing throws the fields away, so a window fills in what it opens with and checks whether
    // anything has changed since.
    public static void AskBeforeDiscarding(Window window, System.Func<bool> changed)
    {
        var discard = false;
        window.Closing += async (_, e) =>
        {
            // A shutdown is never held up by the question, and once Discard is chosen the next
            // close is let through.
            if (discard || e.CloseReason == WindowCloseReason.ApplicationShutdown || !changed()) return;
            // The close is cancelled before the await, since the window won't wait for the
            // dialog's answer.
            e.Cancel = true;

            if (await MessageDialog.Ask(window, "Discard your changes?", "What you changed here has not been saved.", "Discard", "Keep Editing", false))
            {
                // The flag is set first so the window.Close call below passes the check above and
                // isn't asked about a second time.
                discard = true;
                window.Close();
            }
        };
    }

    public static StackPanel Groups(params Control[] groups)
    {
        var pane = new StackPanel { Spacing = 20, Margin = new Thickness(28, 20, 28, 20) };
        foreach (var group in groups) pane.Children.Add(group);
        return pane;
    }

    // A settings window's whole body: the short title at the top, the rows in the middle on the
    // grey page, and the white action bar at the foot, separated from them by a line.
    public static Control Sheet(Control header, Control page, Control footer)
    {
        var sheet = new DockPanel();
        // With no header the sheet is just the page and its footer.
        if (header is not null) { DockPanel.SetDock(header, Dock.Top); sheet.Children.Add(header); }
        // The footer is docked before the page is added so it stays fixed at the foot and only the
        // page scrolls.
        DockPanel.SetDock(footer, Dock.Bottom);
        sheet.Children.Add(footer);
        // Added last, the scroll viewer fills whatever space the header and footer leave.
        sheet.Children.Add(new ScrollViewer { Content = page });
        return sheet;
    }

    // One choice that shows what it is: a fixed square holding a picture, the words of the choice
    // beside it, and its buttons at the right.
    public static Control PictureRow(Control picture, string text, string detail, params Button[] buttons)
    {
        // The square is a fixed size, so pictures of any shape line up in a column down the list.
        var thumbnail = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse("#f5f5f5"),
            BorderBrush = RowLine,
            BorderThickness = new Thickness(1),
            Child = picture,
        };

        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        words.Children.Add(Detail(detail));

        var actions = Buttons(buttons);
        actions.VerticalAlignment = VerticalAlignment.Center;

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14 };
        Grid.SetColumn(words, 1);
        Grid.SetColumn(actions, 2);
        row.Children.Add(thumbnail);
        row.Children.Add(words);
        row.Children.Add(actions);
        return row;
    }

    // A white bar across the foot of a window, as wide as the window, with its own top edge to set
    // it apart from whatever is above it.
    public static Control Footer(Control left, params Button[] buttons)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        // Left out, the left column is left empty, and the buttons still sit at the right.
        if (left is not null) row.Children.Add(left);
        var actions = Buttons(buttons);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        return new Border
        {
            Background = FooterBackground,
            BorderBrush = FooterLine,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(28, 14),
            Child = row,
        };
    }

    public static Button MainButton(string text)
    {
        // IsDefault lets Enter press this button from anywhere in the window.
        var button = new Button { Content = text, IsDefault = true, MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Classes.Add("accent");
        return button;
    }

    public static Button WhiteButton(string text) => new()
    {
        Content = text,
        Background = Brushes.White,
        BorderBrush = Brush.Parse("#d5d9df"),
        BorderThickness = new Thickness(1),
    };

    // The page behind the cards, the card surfaces and their edges.
    public static readonly IBrush PageBackground = Brush.Parse("#f3f5f7");
    public static readonly IBrush CardBackground = Brushes.White;
    public static readonly IBrush CardEdge = Brush.Parse("#e0e3e8");
    public static readonly IBrush RowLine = Brush.Parse("#edeff2");
    public static readonly IBrush FooterBackground = Brush.Parse("#e4e6ea");
    public static readonly IBrush FooterLine = Brush.Parse("#dadde2");
    public static readonly IBrush Ink = Brush.Parse("#1d1d1f");
    public static readonly IBrush Muted = Brush.Parse("#5a6472");
    public static readonly IBrush Broken = Brush.Parse("#b3261e");
}
