// Stands in for Outlook's Selection (the items selected in an explorer), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/FormRegion.cs (enumerates it); the host adds the items it selects.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class Selection : List<object>
    {
    }
}
