// Stands in for PdfiumViewer (a PDF renderer over PDFium). It does not draw pages: a loaded document keeps the PDF's
// bytes and counts its pages, and its print document hands the PDF whole to the stand-in printer, a folder:
// <exe folder>/printer-out/<printer name>/, one .pdf per job plus a line per job in jobs.log.
using System;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    public enum PdfPrintMode
    {
        CutMargin,
        ShrinkToMargin
    }

    public class PdfDocument : IDisposable
    {
        private readonly byte[] content;
        private readonly string name;

        private PdfDocument(byte[] content, string name)
        {
            if (content.Length < 5 || Encoding.ASCII.GetString(content, 0, 5) != "%PDF-")
            {
                throw new InvalidDataException("File not in PDF format or corrupted.");
            }
            this.content = content;
            this.name = name;
        }

        public static PdfDocument Load(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return new PdfDocument(buffer.ToArray(), "document.pdf");
        }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument(File.ReadAllBytes(path), Path.GetFileName(path));
        }

        // The stand-in holds the PDF's bytes only: nothing native to release.
        public void Dispose()
        {
        }

        public PrintDocument CreatePrintDocument(PdfPrintMode printMode)
        {
            var pages = Regex.Matches(Encoding.ASCII.GetString(content), @"/Type\s*/Page\b").Count;
            return new PdfPrintDocument(content, name, Math.Max(pages, 1), printMode);
        }
    }

    internal class PdfPrintDocument : PrintDocument
    {
        private readonly int pages;
        private int printed;

        public PdfPrintDocument(byte[] content, string name, int pages, PdfPrintMode printMode)
        {
            this.pages = pages;
            DocumentName = name;
            PrintController = new FolderPrintController(content, printMode);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            e.HasMorePages = ++printed < pages;
            base.OnPrintPage(e);
        }

        private class FolderPrintController : PrintController
        {
            private readonly byte[] content;
            private readonly PdfPrintMode printMode;
            private int pages;

            public FolderPrintController(byte[] content, PdfPrintMode printMode)
            {
                this.content = content;
                this.printMode = printMode;
            }

            public override void OnStartPrint(PrintDocument document, PrintEventArgs e)
            {
                pages = 0;
            }

            public override void OnEndPage(PrintDocument document, PrintPageEventArgs e)
            {
                pages++;
            }

            public override void OnEndPrint(PrintDocument document, PrintEventArgs e)
            {
                var settings = document.PrinterSettings;
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printer-out", string.IsNullOrEmpty(settings.PrinterName) ? "default" : settings.PrinterName);
                Directory.CreateDirectory(folder);
                var job = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Path.GetFileNameWithoutExtension(document.DocumentName) + ".pdf";
                File.WriteAllBytes(Path.Combine(folder, job), content);
                var page = settings.DefaultPageSettings;
                File.AppendAllText(Path.Combine(folder, "jobs.log"), $"{job}\tpages={pages}\tcopies={settings.Copies}\tpaper={page.PaperSize?.PaperName}\tlandscape={page.Landscape}\tmode={printMode}\n");
            }
        }
    }
}
