/*
 * Builds a dialog that shows the pairing key, the pairing link and a QR code for one of this Mac's
 * local addresses. The constructor loads the address list and selects the first entry if there is
 * one. It wires both an address change and a confirmed key replacement to Refresh. Refresh reads
 * the current key and link from MacServices.Pairing and rebuilds the QR image. When there is no
 * address, the code is hidden and a Wi-Fi hint is shown in its place. A status line reports
 * whether the print server failed to start.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ObbeRo.Core.PrintServer;
using QRCoder;

namespace ObbeRo.Mac.Windows;

/// <summary>
/// The pairing code a phone scans or is typed into.
/// </summary>
internal sealed class PhonePrintingWindow : Window
{
	/// <summary>
	/// The selected string in this picker is the address put into the pairing link and the QR code.
	/// </summary>
	private readonly ComboBox address;
	private readonly TextBox key;
	private readonly TextBox pairingUri;
	private readonly Image code;
	private readonly TextBlock noNetwork;

	public PhonePrintingWindow()
	{
		Title = "Pair a Phone";
		Width = 600;
		Height = 740;
		Background = Form.PageBackground;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		address = new ComboBox { Width = 220 };
		key = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Menlo"), FontSize = 12 };
		pairingUri = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Menlo"), FontSize = 12 };
		code = new Image { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center };
		noNetwork = new TextBlock
		{
			Text = "Connect this Mac to the shop's Wi-Fi, then reopen this window.",
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Center,
			Margin = new Thickness(0, 40),
		};

		List<string> addresses = PhonePairing.LocalAddresses();
		address.ItemsSource = addresses;
		// With no addresses, index -1 leaves SelectedItem null, so Refresh shows the no-network
		// hint instead of a code.
		address.SelectedIndex = addresses.Count > 0 ? 0 : -1;
		address.SelectionChanged += (_, _) => Refresh();

		Button replace = Form.WhiteButton("Replace Key…");
		replace.Click += async (_, _) =>
		{
			// Every phone already paired with this Mac stops printing until it is paired again.
			if (!await MessageDialog.Ask(this,
					"Replace the pairing key?",
					"Every phone paired with this Mac will have to scan the new code.",
					yes: "Replace Key", no: "Cancel"))
				return;
			// Refresh must follow so that the key box, the link and the QR code all reread the new
			// key instead of showing the old one.
			MacServices.Pairing.ReplaceKey();
			Refresh();
		};

		Button done = Form.MainButton("Done");
		done.IsCancel = true;
		done.Click += (_, _) => Close();

		// A null StartFailure means the server started. Otherwise the status text becomes the
		// warning, drawn in the Form.Broken colour.
		bool serverUp = MacServices.PrintServer.StartFailure is null;
		TextBlock status = Form.Detail(serverUp ? "Ready to pair" : "Phones can't print to this Mac right now. Check that it is on Wi-Fi, then reopen GARNOTIA.");
		if (!serverUp)
			status.Foreground = Form.Broken;

		var phones = new StackPanel { Spacing = 10 };
		phones.Children.Add(code);
		phones.Children.Add(noNetwork);
		phones.Children.Add(new TextBlock
		{
			Text = "In the GARNOTIA app on the phone, open printing settings and scan this code.",
			TextWrapping = TextWrapping.Wrap,
			HorizontalAlignment = HorizontalAlignment.Center,
			TextAlignment = TextAlignment.Center,
		});

		Content = Form.Sheet(null,
			Form.Groups(
				Form.Group("Scan with the phone", new Control[] { phones }),
				Form.Group("This Mac", new Control[] { Form.Row("Address", address, status) }),
				Form.Group("Enter by hand", new Control[]
				{
					Form.StackedRow("Pairing key", key),
					Form.StackedRow("Pairing link", pairingUri),
				}, "Replacing the key unpairs every phone paired with this Mac.")),
			Form.Footer(null, replace, done));

		// This first fill is needed because the SelectionChanged handler was attached after
		// SelectedIndex was set, so nothing has filled the fields yet.
		Refresh();
	}

	/// <summary>Shows the code for the highlighted address.</summary>
	private void Refresh()
	{
		// The key is shown even when there is no address, because it does not depend on one.
		key.Text = MacServices.Pairing.CurrentKey;

		bool chosen = address.SelectedItem is string;
		code.IsVisible = chosen;
		noNetwork.IsVisible = !chosen;

		// Clearing the link and the image here keeps a code built for an earlier address or key
		// from staying on screen.
		if (address.SelectedItem is not string highlighted)
		{
			pairingUri.Text = string.Empty;
			code.Source = null;
			return;
		}

		pairingUri.Text = MacServices.Pairing.PairingUri(highlighted);
		// The link text is encoded at error-correction level M, and GetGraphic(8) draws each
		// module 8 pixels wide. The resulting PNG is decoded into a bitmap that the 220 by 220
		// Image scales to fit.
		using var generator = new QRCodeGenerator();
		using QRCodeData data = generator.CreateQrCode(pairingUri.Text, QRCodeGenerator.ECCLevel.M);
		byte[] png = new PngByteQRCode(data).GetGraphic(8);
		using var stream = new MemoryStream(png);
		code.Source = new Bitmap(stream);
	}
}
