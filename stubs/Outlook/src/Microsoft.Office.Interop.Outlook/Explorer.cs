// Stands in for Outlook's Explorer (the window listing a folder's items), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/FormRegion.cs (Selection: the items the user selected).
namespace Microsoft.Office.Interop.Outlook
{
    public class Explorer
    {
        public Selection Selection { get; } = new Selection();
    }
}
