// Stands in for Outlook's Inspector (the window showing one item), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/FormRegion.cs (CurrentItem: the mail being written); the host
// sets the item it opens.
namespace Microsoft.Office.Interop.Outlook
{
    public class Inspector
    {
        public object CurrentItem { get; set; }
    }
}
