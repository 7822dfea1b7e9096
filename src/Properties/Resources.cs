using System.Drawing;

namespace ixdaTia.Properties
{
    /// <summary>
    /// The tray icons, read from the two .ico files embedded beside this class.
    /// </summary>
    internal static class Resources
    {
        internal static Icon favicon
        {
            get { return load("favicon"); }
        }

        internal static Icon favicon_gray
        {
            get { return load("favicon_gray"); }
        }

        private static Icon load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("ixdaTia." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
