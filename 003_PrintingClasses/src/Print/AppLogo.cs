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
                var pta = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                return pta;
            }
        }

        public static System.Drawing.Image getLogo()
        {
            try
            {
                // The returned Image comes from a stream that is closed on return; the caller only
                // saves it once right away.
                using (FileStream stream = new FileStream($@"{path}\assets\logo.png", FileMode.Open, FileAccess.Read))
                {
                    return Image.FromStream(stream);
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
