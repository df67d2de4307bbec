// Stands in for Outlook's Account (the account a mail is sent from), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/email.cs (writes mailItem.SendUsingAccount as an object);
// no member is called.
namespace Microsoft.Office.Interop.Outlook
{
    public class Account
    {
    }
}
