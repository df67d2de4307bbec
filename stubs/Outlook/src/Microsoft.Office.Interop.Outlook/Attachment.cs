// Stands in for Outlook's Attachment (one attachment of a mail), not served here.
// Callers: 011_kabalaoutlook/src/kabalaoutlook/KabalaRegion.cs SaveAsAttachmentToSpace (Type, FileName,
// SaveAsFile). It keeps the path of the file it was added from; SaveAsFile copies that file.
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public class Attachment
    {
        internal readonly string path;

        internal Attachment(string path, OlAttachmentType type)
        {
            this.path = path;
            Type = type;
        }

        public OlAttachmentType Type { get; }

        public string FileName
        {
            get { return System.IO.Path.GetFileName(path); }
        }

        public void SaveAsFile(string Path)
        {
            File.Copy(path, Path, true);
        }
    }
}
