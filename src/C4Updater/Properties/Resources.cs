using System.Drawing;

namespace C4updater.Properties
{
    /// <summary>
    /// The program's images, embedded from this folder. Both are blank placeholders.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap C4_connected_usb
        {
            get { return load("C4_connected_usb"); }
        }

        internal static Bitmap C4_please_connect_usb
        {
            get { return load("C4_please_connect_usb"); }
        }

        private static Bitmap load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("C4updater.Properties." + name + ".png"));
        }
    }
}
