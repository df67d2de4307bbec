// Stands in for Outlook's Application (Microsoft.Office.Interop.Outlook), not served here: a plain class,
// so `new Application()` works. Callers: 009_kwinhelper/src/Program.cs addAttachmentsToMail
// (CreateItem(OlItemType.olMailItem), cast to MailItem); 011_kabalaoutlook/src/kabalaoutlook/FormRegion.cs
// (ActiveInspector().CurrentItem: the mail being written; ActiveExplorer().Selection: the selected mails).
// There are no windows: one explorer and one inspector, whose selection and item the host sets.
namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private readonly Explorer explorer = new Explorer();
        private readonly Inspector inspector = new Inspector();

        public object CreateItem(OlItemType ItemType)
        {
            return new MailItem();
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public Inspector ActiveInspector()
        {
            return inspector;
        }
    }
}
