// Stands in for Outlook's Attachments (the attachments of a mail), not served here.
// Callers: 009_kwinhelper/src/Program.cs and 011_kabalaoutlook/src/kabalaoutlook/KabalaRegion.cs
// (Add(path, Type.Missing, Type.Missing, Type.Missing)); KabalaRegion.cs also enumerates them.
// Add keeps the file's path, in order; a Type given as an OlAttachmentType is kept as the attachment's type.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class Attachments : IEnumerable<Attachment>
    {
        private readonly List<Attachment> list = new List<Attachment>();

        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            Attachment attachment = new Attachment(Source.ToString(), Type is OlAttachmentType ? (OlAttachmentType)Type : OlAttachmentType.olByValue);
            list.Add(attachment);
            return attachment;
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
