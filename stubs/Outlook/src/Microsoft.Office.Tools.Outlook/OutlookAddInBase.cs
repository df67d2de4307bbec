// Stands in for the Office tools' OutlookAddInBase (Microsoft.Office.Tools.Outlook: the base of an add-in's
// ThisAddIn class), not served here. Caller: 011_kabalaoutlook/src/kabalaoutlook/ThisAddIn.cs (Application,
// Startup, Shutdown, FormRegions). The host plays Outlook and the runtime: it sets Application, calls
// OnStartup/OnShutdown, which raise the events, and shows the regions in FormRegions.
using System;

namespace Microsoft.Office.Tools.Outlook
{
    public class OutlookAddInBase
    {
        public Microsoft.Office.Interop.Outlook.Application Application { get; set; }

        public FormRegionCollectionBase FormRegions { get; protected set; }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        public void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        public void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }
    }
}
