// Stands in for Outlook's OlItemType (the kind of item CreateItem makes), not served here.
// Caller: 009_kwinhelper/src/Program.cs (OlItemType.olMailItem).
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem
    }
}
