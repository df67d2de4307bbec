// Stands in for Outlook's OlAttachmentType (the kind of an attachment), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/KabalaRegion.cs SaveAsAttachmentToSpace (skips olEmbeddeditem).
// olByValue is the kind of a file added by path, which Attachments.Add gives when no type is passed.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlAttachmentType
    {
        olByValue,
        olEmbeddeditem
    }
}
