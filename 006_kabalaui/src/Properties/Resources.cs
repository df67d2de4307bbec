/*
 * Exposes named images from the assembly's embedded resources through one shared ResourceManager,
 * created the first time any property is read. Each property casts the object found under its name
 * to Bitmap, looked up for the optional Culture.
 */
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace kabala.ui.Properties
{
    /// <summary>
    /// The images of the designers' buttons, read from the embedded Resources.resx (blank
    /// placeholders).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // Created on first use and kept for every later lookup.
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("kabala.ui.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Null by default, and GetObject then uses the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Leading underscore because continue is a C# keyword; the resource name itself is still
        /// "continue".
        /// </summary>
        internal static Bitmap _continue
        {
            // GetObject returns null for a name that is not in the resources, so this property
            // then returns null.
            get { return (Bitmap)ResourceManager.GetObject("continue", Culture); }
        }

        internal static Bitmap uploadlocal
        {
            get { return (Bitmap)ResourceManager.GetObject("uploadlocal", Culture); }
        }

        internal static Bitmap openserver
        {
            get { return (Bitmap)ResourceManager.GetObject("openserver", Culture); }
        }

        internal static Bitmap diff
        {
            get { return (Bitmap)ResourceManager.GetObject("diff", Culture); }
        }

        internal static Bitmap cancel
        {
            get { return (Bitmap)ResourceManager.GetObject("cancel", Culture); }
        }
    }
}
