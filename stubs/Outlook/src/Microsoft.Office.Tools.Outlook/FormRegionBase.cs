// Stands in for the Office tools' FormRegionBase (Microsoft.Office.Tools.Outlook: the control an add-in shows
// in Outlook's windows), not served here. Caller: 011_kabalaoutlook/src/kabalaoutlook/FormRegion.cs.
// A plain UserControl that is a form region; the host lays it out in its window.
using System.Windows.Forms;

namespace Microsoft.Office.Tools.Outlook
{
    public class FormRegionBase : UserControl, IFormRegion
    {
    }
}
