using System;
using System.Drawing;
using System.Windows.Forms;
using ObbeRo.Core.Browser;
using ObbeRo.includes;

namespace ObbeRo
{
    /// <summary>
    /// The settings AppSettings keeps: the address the app opens, this till's name, how the window
    /// starts, whether the remote print server runs and the POS receipt's print size.
    /// </summary>
    public class SettingsForm : GARNOTIAForm
    {
        private readonly TextBox addressBox = new TextBox();
        private readonly TextBox workStationBox = new TextBox();
        private readonly ComboBox startModeBox = new ComboBox();
        private readonly CheckBox remotePrintingBox = new CheckBox();
        // -1 is the receipt printing's "no limit".
        private readonly NumericUpDown posPrintHeightBox = new NumericUpDown { Minimum = -1, Maximum = 100000 };
        private readonly NumericUpDown posPrintWidthBox = new NumericUpDown { Minimum = -1, Maximum = 100000 };

        public SettingsForm()
        {
            Text = "Settings";
            PhonePrintingForm.UseDialogStyle(this);

            BuildLayout();
            // Runs after BuildLayout, because the start mode can only be selected once its items
            // exist.
            LoadValues();
        }

        /// <summary>
        /// Whether Save stored a different address, so the main window can open it.
        /// </summary>
        internal bool AddressChanged { get; private set; }

        private void BuildLayout()
        {
            var layout = PhonePrintingForm.NewLayout();

            addressBox.Width = 320;
            PhonePrintingForm.AddFieldRow(layout, "Address", addressBox);
            workStationBox.Width = 320;
            PhonePrintingForm.AddFieldRow(layout, "Till name", workStationBox);

            // The items are the values AppSettings stores.
            startModeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            startModeBox.Items.AddRange(new object[] { "Normal", "Fullscreen" });
            PhonePrintingForm.AddFieldRow(layout, "Start mode", startModeBox);

            remotePrintingBox.Text = "Enable Remote Print Server";
            remotePrintingBox.AutoSize = true;
            PhonePrintingForm.AddFieldRow(layout, "Phones and other computers", remotePrintingBox);
            PhonePrintingForm.AddFieldRow(layout, "POS print height", posPrintHeightBox);
            PhonePrintingForm.AddFieldRow(layout, "POS print width", posPrintWidthBox);

            PhonePrintingForm.AddFieldRow(layout, "", new Label
            {
                Text = "Start mode and the print server change when GARNOTIA restarts. A print size of -1 has no limit.",
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110)
            });

            // Save has no DialogResult of its own, so a failed check in SaveButton_Click keeps the
            // dialog open.
            var saveButton = PhonePrintingForm.NewButton("Save");
            saveButton.Click += SaveButton_Click;
            var cancelButton = PhonePrintingForm.NewButton("Cancel");
            cancelButton.DialogResult = DialogResult.Cancel;
            AcceptButton = saveButton;
            CancelButton = cancelButton;

            layout.Controls.Add(PhonePrintingForm.NewButtonRow(saveButton, cancelButton), 1, layout.RowCount);

            Controls.Add(layout);
        }

        private void LoadValues()
        {
            addressBox.Text = AppSettings.masterURI;
            workStationBox.Text = AppSettings.workStation;
            // A start mode that is not one of the items shows as Normal, which is how the window
            // treats it.
            startModeBox.SelectedItem = AppSettings.startMode == "Fullscreen" ? "Fullscreen" : "Normal";
            // Only the exact string "1" shows as enabled.
            remotePrintingBox.Checked = AppSettings.enableRemotePrinting == "1";
            // A stored value below -1 is raised to -1, because setting Value under Minimum throws;
            // for example, -5 shows as -1.
            posPrintHeightBox.Value = Math.Max(-1, AppSettings.POSPrintHeight);
            posPrintWidthBox.Value = Math.Max(-1, AppSettings.POSPrintWidth);
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // A successful normalize that still yields null is refused as well. From here on the
            // normalized address is used, not the typed text.
            if (!MasterUri.TryNormalize(addressBox.Text, out var address) || address == null)
            {
                MessageBox.Show("The address must be on till.example, service.example or one of their subdomains, for example https://apps.till.example.\r\n\r\nAddresses on this machine, such as http://localhost:3000, are also allowed so a local build can be tested.",
                    "Address not allowed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                addressBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(workStationBox.Text))
            {
                MessageBox.Show("GARNOTIA uses the till name to tell this computer apart from your other tills.",
                    "Give this till a name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                workStationBox.Focus();
                return;
            }

            // Worked out before masterURI is overwritten on the next line, and against the
            // normalized address, so retyping the stored address counts as no change.
            AddressChanged = address != AppSettings.masterURI;
            // Each setter writes the registry at once, so an exception part way through leaves the
            // earlier values saved.
            AppSettings.masterURI = address;
            // The check above guarantees the trimmed name is never empty.
            AppSettings.workStation = workStationBox.Text.Trim();
            AppSettings.startMode = (string)startModeBox.SelectedItem;
            AppSettings.enableRemotePrinting = remotePrintingBox.Checked ? "1" : "0";
            AppSettings.POSPrintHeight = (int)posPrintHeightBox.Value;
            AppSettings.POSPrintWidth = (int)posPrintWidthBox.Value;
            // Setting DialogResult closes the modal dialog; every failed check returns before this
            // line.
            DialogResult = DialogResult.OK;
        }
    }
}
