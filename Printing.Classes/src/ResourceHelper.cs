namespace Printing.Classes {

    using System;
    using System.Drawing;
    using System.IO;
    using System.Reflection;

    public class ResourceHelper {
        /// <summary>
        /// Resource names are case-sensitive and include the default namespace plus the folder
        /// path.
        /// </summary>
        public static Image LoadEmbeddedImage(string resourceName) {
            // Automatically gets the current executing assembly (the one containing Printing.ResourceHelper)
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Image.FromStream needs its stream open for the image's lifetime, so the image reads
            // from a copy that is never closed.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                if (stream == null)
                    throw new Exception($"Resource '{resourceName}' not found. Check namespace and resource name.");
                MemoryStream copy = new MemoryStream();
                stream.CopyTo(copy);
                return Image.FromStream(copy);
            }
        }

    }
}
