// Stands in for Outlook's Account (the account a mail is sent from), not served here.
// Caller: 011_kabalaoutlook/src/kabalaoutlook/email.cs (writes the sending account's DisplayName).
namespace Microsoft.Office.Interop.Outlook
{
    public class Account
    {
        public string DisplayName { get; set; }
    }
}
