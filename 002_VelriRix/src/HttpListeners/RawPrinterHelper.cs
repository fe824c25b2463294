using RawPrint;
using System.IO;
using System.Text;

namespace VelriRix.HttpListeners
{
    /// <summary>Sends text (such as ESC/POS commands) to a printer as raw bytes, one byte per character.</summary>
    public static class RawPrinterHelper
    {
        public static void WriteToPrinter(string printerName, string data)
        {
            using (var stream = new MemoryStream(Encoding.GetEncoding("ISO-8859-1").GetBytes(data)))
            {
                ((IPrinter)new Printer()).PrintRawStream(printerName, stream, "ESC/POS", false);
            }
        }
    }
}
