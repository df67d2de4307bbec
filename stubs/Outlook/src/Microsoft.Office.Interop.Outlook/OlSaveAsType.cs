// Stands in for Outlook's OlSaveAsType (the format MailItem.SaveAs writes), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/KabalaRegion.cs SaveEamilToSpace (olDoc, olMSG).
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlSaveAsType
    {
        olMSG,
        olDoc
    }
}
