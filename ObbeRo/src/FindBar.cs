/*
 * Adds find-in-page to a ChromiumWebBrowser as a hidden, top-docked bar with a query box, a
 * match-count label and Previous, Next and Done buttons. Typing, Enter and the buttons all go
 * through Search, which passes the query to the browser's Find. The nested Results handler
 * receives the browser's find callbacks and posts the final count back into the label with
 * BeginInvoke. Open shows the bar and focuses the query box. Close stops the search, clears the
 * highlight and count, and returns focus to the page. The open flag, read through IsOpen, records
 * whether the bar is showing.
 */
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;

namespace ObbeRo
{
    // Find in page for the embedded Chromium, driven by CEF's own find and shown as a native bar docked at the top.
    sealed class FindBar : FlowLayoutPanel
    {
        private readonly ChromiumWebBrowser browser;
        private readonly TextBox text = new TextBox();
        private readonly Label matches = new Label();
        /// <summary>
        /// Marked volatile so IsOpen can be read from another thread and see the latest value set
        /// by Open or Close.
        /// </summary>
        private volatile bool open;

        public FindBar(ChromiumWebBrowser browser)
        {
            this.browser = browser;

            Visible = false;
            Dock = DockStyle.Top;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            WrapContents = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            Padding = new Padding(12, 8, 12, 9);
            // With right-to-left flow, the first control added sits at the right edge, so Done
            // ends up rightmost and the query box leftmost.
            FlowDirection = FlowDirection.RightToLeft;

            // Registering the handler here means every Find call on this browser reports back into
            // this bar.
            browser.FindHandler = new Results(this);

            text.PlaceholderText = "Find in page";
            text.Width = Font.Height * 14;
            text.Anchor = AnchorStyles.Left;
            text.Margin = new Padding(3, 3, 10, 3);
            text.AccessibleName = "Find in page";
            text.TextChanged += delegate { Search(true); };
            text.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                // Shift+Enter searches backwards and plain Enter searches forwards. Suppressing
                // the key press stops the key from also reaching the text box.
                if (e.KeyCode == Keys.Enter) { Search(!e.Shift); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { Close(); e.SuppressKeyPress = true; }
            };

            matches.AutoSize = true;
            matches.ForeColor = Muted;
            matches.Anchor = AnchorStyles.Left;
            matches.MinimumSize = new Size(Font.Height * 5, 0);
            matches.Margin = new Padding(3, 3, 10, 3);

            var previous = NewButton("Previous");
            previous.Click += delegate { Previous(); };

            var next = NewButton("Next");
            next.Click += delegate { Next(); };

            var done = NewButton("Done");
            done.Margin = new Padding(14, 3, 0, 3);
            done.Click += delegate { Close(); };

            // The add order is the reverse of the on-screen order because of the right-to-left
            // flow.
            Controls.Add(done);
            Controls.Add(next);
            Controls.Add(previous);
            Controls.Add(matches);
            Controls.Add(text);
        }

        public bool IsOpen { get { return open; } }

        public void Open()
        {
            open = true;
            Visible = true;
            text.Focus();
            text.SelectAll();

            // Close clears the highlights, so reopening with a leftover query runs the search
            // again to bring them back; the selected text is replaced as soon as the user types.
            if (text.Text.Length > 0) Search(true);
        }

        public void Next() { Search(true); }

        public void Previous() { Search(false); }

        private void Close()
        {
            open = false;
            browser.StopFinding(true);
            Visible = false;
            matches.Text = string.Empty;
            browser.Focus();
        }

        private void Search(bool forward)
        {
            // An empty query cannot be passed to Find, so it ends any active search and blanks the
            // count instead.
            if (text.Text.Length == 0)
            {
                browser.StopFinding(true);
                matches.Text = string.Empty;
                return;
            }

            // The match-case argument is false, so the search ignores case. Results arrive later
            // through the handler, not as a return value.
            browser.Find(text.Text, forward, false, true);
        }

        private void ShowCount(int active, int count)
        {
            // For example, active 2 and count 7 display as "2 of 7"; a count of 0 shows "No
            // matches" whatever active holds.
            matches.Text = count == 0 ? "No matches" : $"{active} of {count}";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            using (var pen = new Pen(Edge))
            {
                // Draws a one-pixel separator along the bottom row, at Height - 1, so it stays
                // inside the bar's bounds.
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }
        }

        private static Button NewButton(string caption)
        {
            return new Button
            {
                Text = caption,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(4, 3, 0, 3),
                Anchor = AnchorStyles.Left,
                UseVisualStyleBackColor = true,
            };
        }

        private static readonly Color Edge = Color.FromArgb(222, 226, 230);
        private static readonly Color Muted = Color.FromArgb(95, 104, 112);

        // Reports the final match count back to the bar on the UI thread.
        private sealed class Results : IFindHandler
        {
            private readonly FindBar bar;

            public Results(FindBar bar)
            {
                this.bar = bar;
            }

            public void OnFindResult(IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier, int count, CefSharp.Structs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate)
            {
                // Intermediate updates are skipped so the label changes once per search. Without a
                // window handle, BeginInvoke has nowhere to post the update.
                if (!finalUpdate || !bar.IsHandleCreated) return;

                // BeginInvoke queues the update rather than waiting for it, so the callback
                // returns without blocking on the UI thread.
                bar.BeginInvoke((MethodInvoker)delegate { bar.ShowCount(activeMatchOrdinal, count); });
            }
        }
    }
}
