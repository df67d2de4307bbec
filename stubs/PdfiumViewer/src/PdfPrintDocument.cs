// Stands in for the print document PdfiumViewer's PdfDocument.CreatePrintDocument() returns, not served here.
// Caller: 006_kabalaui/src/PrinterDialog.cs (settings, DocumentName, PrintController, BeginPrint, PrintPage
// reading HasMorePages, EndPrint, Print). One blank page per PDF page; HasMorePages is set before the
// page's PrintPage handlers run.
using System.Drawing.Printing;

namespace PdfiumViewer
{
    internal class PdfPrintDocument : PrintDocument
    {
        private readonly int pageCount;
        private int printed;

        internal PdfPrintDocument(int pageCount)
        {
            this.pageCount = pageCount;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            printed = 0;
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            printed++;
            e.HasMorePages = printed < pageCount;
            base.OnPrintPage(e);
        }
    }
}
