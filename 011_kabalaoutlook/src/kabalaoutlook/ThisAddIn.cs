using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Office.Tools.Outlook;

[assembly: InternalsVisibleTo("kabala.Tests")]

namespace kabalaoutlook
{
    /// <summary>
    /// The add-in Outlook loads. On start up it makes the form region that its mail windows show
    /// (FormRegions); on shut down it removes what the jobs left in the temp folder.
    /// </summary>
    public class ThisAddIn : OutlookAddInBase
    {
        public ThisAddIn()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            FormRegions = new WindowFormRegionCollection(new List<IFormRegion> { new FormRegion(Application) });
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            MailControl.clear();
        }
    }
}
