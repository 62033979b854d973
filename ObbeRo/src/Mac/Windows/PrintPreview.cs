using Avalonia.Controls;

using Xilium.CefGlue;

namespace ObbeRo.Mac.Windows;

/// <summary>
/// Print preview: the page is written to an html file beside a PDF file name, and both are shown
/// in a preview window over the owner.
/// </summary>
internal static class PrintPreview
{
	private static readonly TimeSpan KeptFor = TimeSpan.FromDays(1);

	/// <summary>Opens the preview over <paramref name="owner"/>. The files it makes are kept in
	/// the print previews folder for a day.</summary>
	public static async Task<bool> Open(Window owner, string html, string title)
	{
		string file = NewFile(title);
		string page = Path.ChangeExtension(file, ".html");

		// The html is written before the window opens, so the page file exists when the preview
		// loads it.
		await File.WriteAllTextAsync(page, html);
		await new PrintPreviewWindow(title, file, page).ShowDialog(owner);
		return true;
	}

	/// <summary>
	/// PDF settings for a 210 mm by 297 mm page, letting the page's own CSS size take precedence.
	/// </summary>
	public static CefPdfPrintSettings A4(bool landscape, double scale) => new()
	{
		PaperWidth = 8.27,
		PaperHeight = 11.69,
		PreferCssPageSize = true,
		PrintBackground = true,
		Landscape = landscape,
		Scale = scale,
	};

	private static string NewFile(string title)
	{
		Directory.CreateDirectory(MacPaths.PrintPreviews);
		// Old previews are cleared each time a new one is made; there is no other cleanup pass
		// shown.
		ClearOld();

		// Characters not allowed in file names, and colons, become hyphens, so a title like "Sales
		// 1/2" gives "Sales 1-2".
		string label = new(string.IsNullOrWhiteSpace(title) ? "GARNOTIA" : title.Trim().Select(
			c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '-' : c).ToArray());
		if (label.Length > 80)
			label = label[..80].Trim();

		string file = Path.Combine(MacPaths.PrintPreviews, $"{label} {DateTime.Now:yyyy-MM-dd HHmm}.pdf");
		// Previews made within the same minute share a stamp, so later ones become "(2)", "(3)"
		// and so on.
		for (int n = 2; File.Exists(file); n++)
			file = Path.Combine(MacPaths.PrintPreviews, $"{label} {DateTime.Now:yyyy-MM-dd HHmm} ({n}).pdf");
		return file;
	}

	private static void ClearOld()
	{
		foreach (var file in new DirectoryInfo(MacPaths.PrintPreviews).GetFiles())
		{
			try
			{
				// Age is counted from the last write, so a file rewritten within the day is kept.
				if (DateTime.UtcNow - file.LastWriteTimeUtc > KeptFor)
					file.Delete();
			}
			catch (IOException)
			{
				// Still in use; left for a later pass.
			}
		}
	}
}
