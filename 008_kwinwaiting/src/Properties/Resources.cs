using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;

namespace kwinwaiting.Properties
{
    /// <summary>
    /// The overlay icon, read from the embedded Resources.resx (a blank placeholder,
    /// src/Resources/waiting.ico). The file is kept there as bytes, which the framework's own resource
    /// reader reads in any host process, and made into the Icon here.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("kwinwaiting.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Icon waiting
        {
            get { return new Icon(new MemoryStream((byte[])ResourceManager.GetObject("waiting", Culture))); }
        }
    }
}
