// Stands in for Outlook's Application (Microsoft.Office.Interop.Outlook), not served here: a plain class,
// so `new Application()` works. Caller: 009_kwinhelper/src/Program.cs addAttachmentsToMail
// (CreateItem(OlItemType.olMailItem), cast to MailItem).
namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public object CreateItem(OlItemType ItemType)
        {
            return new MailItem();
        }
    }
}
