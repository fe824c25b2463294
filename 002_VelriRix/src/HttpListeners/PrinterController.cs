/*
 * Exposes HTTP endpoints under api/printer for printing on locally installed printers. Print
 * downloads a PDF from a caller-given URL using a bearer token and prints it through PdfiumViewer,
 * on the requested or configured printer, in landscape with zero margins and optionally on a named
 * paper size. The other actions send raw text to a fixed printer name, write installed printer and
 * paper names to the console, or print a local test PDF with the configured defaults.
 * Settings.Default supplies the printer and paper whenever the caller gives none.
 */
using VelriRix.Properties;
using VelriRix.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net.Http;
using PdfiumViewer;
using RawPrint;
using System.Drawing.Printing;

namespace VelriRix.HttpListeners
{
    [RoutePrefix("api/printer")]
    public class PrinterController : ApiController
    {
        private NLog.Logger logger;
        [Route("")]
        public object Get()
        {
            // Builds the word testing followed by twelve line feeds (two here and ten from the
            // loop) and sends it as raw data to the printer named POS-80C1, with no document
            // rendering.
            var str = "testing" + ESCPOSCommands.LineFeed + ESCPOSCommands.LineFeed;
            for (var i = 0; i < 10; i++)
            {
                str = str + ESCPOSCommands.LineFeed;
            }
            RawPrinterHelper.WriteToPrinter("POS-80C1", str);
            return Ok();
        }
        [Route("Hello")]
        public object GetHello()
        {
            return Ok("Hello");
        }

        /// <summary>
        /// Request body for Print. A Copy of 0, which is the value when the field is omitted, is
        /// treated as one copy. An empty PrinterName falls back to the defaultPrinter setting, and
        /// an empty PrinterPageName keeps the driver's default paper.
        /// </summary>
        public class PrintModel
        {
            public string Url { get; set; }
            public int Copy { get; set; }
            public string Token { get; set; }
            public string PrinterName { get; set; }
            public string PrinterPageName { get; set; }
        }

        [Route("Print")]
        public async Task<object> Post(PrintModel model)
        {
            using HttpClient httpClient = new HttpClient();
            // The caller's token is forwarded on the document download as an authorization header
            // with the bearer scheme.
            httpClient.DefaultRequestHeaders.Add("authorization", "bearer " + model.Token);
            using (var response = await httpClient.GetAsync(model.Url))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is reported as 400 with the upstream code and reason,
                    // for example The document could not be fetched: 404 Not Found.
                    return BadRequest("The document could not be fetched: " + (int)response.StatusCode + " " + response.ReasonPhrase + ".");
                }
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                {
                    if (model.Copy == 0)
                        model.Copy = 1;

                        var printer = new Printer();
                        // The response must carry a header named filename; GetValues throws
                        // InvalidOperationException when it is missing.
                        var filename = response.Headers.GetValues("filename").First();
                        contentStream.Position = 0;
                        PrinterSettings printerSettings = new PrinterSettings();

                        var selectedPrinterName = Settings.Default.defaultPrinter;
                        if (!String.IsNullOrEmpty(model.PrinterName))
                        {
                            selectedPrinterName = model.PrinterName;
                        }

                        printerSettings.PrinterName = selectedPrinterName;
                        // Paper names are matched exactly and case-sensitively against the
                        // driver's list; when none matches, the printer's default paper stays in
                        // place.
                        if (!String.IsNullOrEmpty(model.PrinterPageName))
                        {
                            var pageName = model.PrinterPageName;
                            for (int i = 0; i < printerSettings.PaperSizes.Count; i++)
                            {
                                if (printerSettings.PaperSizes[i].PaperName == pageName)
                                {
                                    printerSettings.DefaultPageSettings.PaperSize = printerSettings.PaperSizes[i];
                                    break;
                                }
                            }
                        }

                        // Landscape and zero margins are applied whatever the request says.
                        printerSettings.DefaultPageSettings.Landscape = true;
                        printerSettings.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        // Copy is narrowed to short, so values above 32767 wrap; 40000 becomes
                        // -25536.
                        printerSettings.Copies = (short)model.Copy;

                        using var pdfDocument = PdfDocument.Load(contentStream);
                        using var printDocument = pdfDocument.CreatePrintDocument(PdfPrintMode.CutMargin);
                        printDocument.PrinterSettings = printerSettings;
                        // PrintDocument.Print runs the whole print loop synchronously, so the 200
                        // below is sent only after every page has been handed to the spooler.
                        printDocument.Print();

                }
            }

            return Ok();
        }

        /// <summary>
        /// Writes each installed printer's name to the process console; the HTTP response is an
        /// empty 200.
        /// </summary>
        [Route("List")]
        public object GetList(string Name)
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                Console.WriteLine(printer);
            }
            return Ok();
        }

        [Route("ListPageName")]
        public object GetListPageName(string PrinterName)
        {
            PrinterSettings settings = new PrinterSettings();
            settings.PrinterName = PrinterName;
            Console.WriteLine(settings.PrinterName);
            for (int i = 0; i < settings.PaperSizes.Count; i++)
            {
                Console.WriteLine(settings.PaperSizes[i].PaperName);
            }
            return Ok();
        }

        /// <summary>
        /// Prints a local PDF with the configured defaults: the defaultPrinter setting, the
        /// PrinterPageName paper if the driver offers it, landscape and zero margins. An empty
        /// TestDocumentPath falls back to QR.pdf, which is resolved against the process's current
        /// directory.
        /// </summary>
        [Route("Test")]
        public object GetTest()
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                Console.WriteLine(printer);
            }

            PrinterSettings printerSettings = new PrinterSettings();
            printerSettings.PrinterName = Settings.Default.defaultPrinter;
            for (int i = 0; i < printerSettings.PaperSizes.Count; i++)
            {
                if (printerSettings.PaperSizes[i].PaperName == Settings.Default.PrinterPageName)
                {
                    printerSettings.DefaultPageSettings.PaperSize = printerSettings.PaperSizes[i];
                    break;
                }
            }

            printerSettings.DefaultPageSettings.Landscape = true;
            printerSettings.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            var filePath = Settings.Default.TestDocumentPath;
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = "QR.pdf";
            }

            using var pdfDocument = PdfDocument.Load(filePath);
            using var printDocument = pdfDocument.CreatePrintDocument(PdfPrintMode.CutMargin);
            printDocument.PrinterSettings = printerSettings;
            printDocument.Print();

            return Ok();
        }

        /// <summary>
        /// Sends QR.pdf from the current directory to the configured default printer through
        /// RawPrint's PrintRawFile, which passes the file's bytes straight to the printer instead
        /// of rendering pages as the PdfiumViewer paths above do.
        /// </summary>
        public void printPDF()
        {
            string file = "QR.pdf";
            string documentName = "QR.pdf";
            var defaultPrinter = Settings.Default.defaultPrinter;
            Printer printer = new Printer();
            Console.WriteLine("Printer: " + defaultPrinter);
            ((IPrinter)printer).PrintRawFile(defaultPrinter, file, documentName, false);
        }
    }
}
