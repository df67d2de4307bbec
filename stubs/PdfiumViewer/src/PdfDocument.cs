// Stands in for PdfiumViewer's PdfDocument (a loaded PDF file), not served here.
// Caller: 006_kabalaui/src/PrinterDialog.cs (PdfDocument.Load(localfile, _password), CreatePrintDocument(),
// Dispose()). It renders nothing: Load refuses a file that is not a PDF and counts its pages, and the print
// document prints that many blank pages. The password is not used (no decryption here).
using System;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private readonly int pageCount;

        private PdfDocument(int pageCount)
        {
            this.pageCount = pageCount;
        }

        public static PdfDocument Load(string path, string password)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path));
            if (!text.StartsWith("%PDF-"))
            {
                throw new IOException("not a PDF file: " + path);
            }
            int pages = Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count;
            return new PdfDocument(Math.Max(pages, 1));
        }

        public PrintDocument CreatePrintDocument()
        {
            return new PdfPrintDocument(pageCount);
        }

        public void Dispose()
        {
        }
    }
}
