using System.Drawing;
using System.IO;
using System.Reflection;

namespace ObbeRo.Properties
{
    /// <summary>
    /// The app's art, embedded from the Resources folder beside this file. Each value is read once.
    /// </summary>
    internal static class Resources
    {
        private static Icon _garnotia_app_icon;
        private static Image _loading_img_light;

        internal static Icon garnotia_app_icon
        {
            get { return _garnotia_app_icon ??= new Icon(Open("garnotia_app_icon.ico")); }
        }

        internal static Image loading_img_light
        {
            get { return _loading_img_light ??= Image.FromStream(Open("loading_img_light.png")); }
        }

        private static Stream Open(string fileName)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("ObbeRo.Properties.Resources." + fileName);
        }
    }
}
