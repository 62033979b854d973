/*
 * Builds a pairing dialog that phones use to reach this computer's print server. The table layout
 * holds a status line, a list of local addresses, the port, the pairing key, a QR image and the
 * pairing URI text. Picking an address rebuilds the URI and QR code through ShowPairing, and the
 * New key button replaces the shared pairing key and redraws them. The layout helpers are static
 * so other dialogs can build the same two-column form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObbeRo.Core.PrintServer;
using ObbeRo.includes;
using ObbeRo.Services;
using QRCoder;

namespace ObbeRo
{
    /// <summary>
    /// Shows the address, key and code that phones scan to pair with this computer's print server.
    /// </summary>
    public class PhonePrintingForm : GARNOTIAForm
    {
        private readonly Label statusLabel = new Label();
        private readonly ComboBox addressBox = new ComboBox();
        private readonly TextBox keyBox = new TextBox();
        private readonly TextBox pairingUriBox = new TextBox();
        private readonly PictureBox qrBox = new PictureBox();

        public PhonePrintingForm()
        {
            Text = "Phone Printing";
            UseDialogStyle(this);

            BuildLayout();
            // Runs after BuildLayout because LoadValues sets SelectedIndex, which raises the
            // SelectedIndexChanged handler attached there; with the handler missing, no key, URI
            // or QR code would appear.
            LoadValues();
        }

        private void BuildLayout()
        {
            var layout = NewLayout();

            AddFullWidthRow(layout, NewLabel("Phones on this network print through this computer. In GARNOTIA on the phone,\r\nchoose to pair a printer and scan this code."));

            statusLabel.AutoSize = true;
            statusLabel.Margin = new Padding(3, 3, 3, 10);
            AddFullWidthRow(layout, statusLabel);

            addressBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // This handler is the normal way ShowPairing runs, both on the first selection made in
            // LoadValues and on each later user choice.
            addressBox.SelectedIndexChanged += (sender, e) => ShowPairing();
            AddFieldRow(layout, "This computer's address", addressBox);
            AddFieldRow(layout, "Port", NewLabel(WebServer.PhonePort.ToString()));

            keyBox.ReadOnly = true;
            AddFieldRow(layout, "Pairing key", keyBox);

            qrBox.Size = new Size(260, 260);
            qrBox.SizeMode = PictureBoxSizeMode.Zoom;
            qrBox.Margin = new Padding(3, 10, 3, 10);
            AddFullWidthRow(layout, qrBox);

            pairingUriBox.ReadOnly = true;
            AddFullWidthRow(layout, pairingUriBox);

            var newKeyButton = NewButton("New key");
            newKeyButton.Click += NewKeyButton_Click;

            var closeButton = NewButton("Close");
            closeButton.DialogResult = DialogResult.OK;
            // Esc clicks Close, and the button's DialogResult closes the form when it is shown
            // modally.
            CancelButton = closeButton;

            AddFullWidthRow(layout, NewButtonRow(newKeyButton, closeButton));

            Controls.Add(layout);
        }

        private void LoadValues()
        {
            statusLabel.Text = ServerStatus();
            // The colour depends only on StartFailure, so the "switch on" message for a disabled
            // server is also shown in green when no start failure is recorded.
            statusLabel.ForeColor = PrintingServerService.StartFailure == null ? Color.DarkGreen : Color.DarkRed;

            var addresses = PhonePairing.LocalAddresses();
            addressBox.Items.Clear();
            foreach (var address in addresses)
            {
                addressBox.Items.Add(address);
            }
            // The width is measured from a dotted-quad sample at its widest, not from the actual
            // items, plus the system scroll-bar width and one font height of slack.
            addressBox.Width = TextRenderer.MeasureText("000.000.000.000", addressBox.Font).Width + SystemInformation.VerticalScrollBarWidth + addressBox.Font.Height;

            // Selecting index 0 raises SelectedIndexChanged, which draws the pairing for the first
            // address.
            if (addresses.Count > 0)
                addressBox.SelectedIndex = 0;
            else
            {
                addressBox.Enabled = false;
                // With an empty list, SelectedIndexChanged never fires, so ShowPairing is called
                // directly to still fill the key and the no-address message.
                ShowPairing();
            }
        }

        private static string ServerStatus()
        {
            // The checks run in order: a disabled setting wins over a recorded start failure, and
            // only when neither applies is the server reported as running.
            if (AppSettings.enableRemotePrinting != "1")
                return "Switch on \"Enable Remote Print Server\", save, and restart GARNOTIA before pairing a phone.";
            if (PrintingServerService.StartFailure != null)
                return "The print server is not running: " + PrintingServerService.StartFailure + "\r\nRestart GARNOTIA; if this stays, another program may be using the port.";
            return "The print server is running. Phones connect to port " + WebServer.PhonePort + ".";
        }

        private void ShowPairing()
        {
            // The key is read again on every call, so after ReplaceKey the box shows the new key.
            keyBox.Text = PrintingServerService.Pairing.CurrentKey;

            var address = addressBox.SelectedItem as string;
            if (address == null)
            {
                pairingUriBox.Text = "No local network address found. Connect this computer to the network the phones use.";
                qrBox.Image = null;
                FitToText(keyBox);
                FitToText(pairingUriBox);
                return;
            }

            pairingUriBox.Text = PrintingServerService.Pairing.PairingUri(address);
            FitToText(keyBox);
            FitToText(pairingUriBox);
            // The old bitmap is disposed before being replaced, so repeated address changes or key
            // changes don't keep earlier images alive.
            qrBox.Image?.Dispose();
            qrBox.Image = DrawQrCode(pairingUriBox.Text);
        }

        private static void FitToText(TextBox box)
        {
            // The box gets the measured text width plus one font height as padding. For example,
            // text measuring 300 px in a 9-point Segoe UI font about 16 px high gives a width near
            // 316 px.
            box.Width = TextRenderer.MeasureText(box.Text, box.Font).Width + box.Font.Height;
        }

        private static Bitmap DrawQrCode(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (var qr = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            using (var qrCode = new QRCode(qr))
            {
                // Each QR module is drawn 8 pixels square with quiet zones around it, and the
                // 260-pixel Zoom picture box scales the result to fit. ECC level M lets the code
                // be read even when part of it is damaged.
                return qrCode.GetGraphic(8, Color.Black, Color.White, drawQuietZones: true);
            }
        }

        private void NewKeyButton_Click(object sender, EventArgs e)
        {
            // Any answer other than Yes leaves the current key in place.
            if (MessageBox.Show("Phones paired with the current key will stop printing until they scan the new code. Make a new key?",
                    "New pairing key", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // ShowPairing runs after the key is replaced, so the key box, URI and QR code all
            // reflect the new key.
            PrintingServerService.Pairing.ReplaceKey();
            ShowPairing();
        }

        /// <summary>
        /// The fixed dialog that sizes itself to its layout, which this form and SettingsForm both are.
        /// </summary>
        internal static void UseDialogStyle(Form form)
        {
            form.Font = new Font("Segoe UI", 9F);
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.AutoScaleMode = AutoScaleMode.Font;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        /// <summary>
        /// Two auto-sized columns: captions on the left, inputs on the right.
        /// </summary>
        internal static TableLayoutPanel NewLayout()
        {
            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(14)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return layout;
        }

        internal static FlowLayoutPanel NewButtonRow(params Button[] buttons)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 0)
            };
            row.Controls.AddRange(buttons);
            return row;
        }

        private static void AddFullWidthRow(TableLayoutPanel layout, Control control)
        {
            // A new panel starts with RowCount 0, so the first call places the control in row 0
            // and raises RowCount to 1, and the next call appends below it.
            var row = layout.RowCount;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(control, 0, row);
            // Spanning every column lets text, the QR image and the button row run across both the
            // caption and input columns.
            layout.SetColumnSpan(control, layout.ColumnCount);
            layout.RowCount = row + 1;
        }

        internal static void AddFieldRow(TableLayoutPanel layout, string caption, Control input)
        {
            // Each call places the caption in column 0 and the input in column 1 of the next free
            // row.
            var row = layout.RowCount;
            var label = NewLabel(caption);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(3, 6, 14, 6);
            input.Anchor = AnchorStyles.Left;
            input.Margin = new Padding(3, 5, 3, 5);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(input, 1, row);
            layout.RowCount = row + 1;
        }

        private static Label NewLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(3, 3, 3, 6)
            };
        }

        internal static Button NewButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 6, 18, 6),
                Margin = new Padding(0, 3, 8, 3)
            };
        }
    }
}
