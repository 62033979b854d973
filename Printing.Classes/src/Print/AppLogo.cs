using System.Drawing;
using System.Reflection;

namespace Printing.Classes.Print
{
    public class AppLogo
    {
        private static string path
        {
            get
            {
                // CodeBase is a URI, so its path is unescaped before being used as a folder path.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static System.Drawing.Image getLogo()
        {
            try
            {
                // The returned Image keeps a copy of the file in memory for its lifetime, since the
                // file's stream is closed on return.
                using (FileStream stream = new FileStream($@"{path}\assets\logo.png", FileMode.Open, FileAccess.Read))
                {
                    MemoryStream copy = new MemoryStream();
                    stream.CopyTo(copy);
                    return Image.FromStream(copy);
                }
            }
            catch (System.Exception ex)
            {
                // Fall back to embedded resource so the logo is always available even if the
                // external file is missing or inaccessible from the run directory.
                return ResourceHelper.LoadEmbeddedImage("Printing.Resources.obbero-icon.png");
            }
        }
    }
}
