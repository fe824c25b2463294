// Stands in for RawPrint (sends bytes to a Windows printer through the spooler). The stand-in printer is a folder:
// <exe folder>/printer-out/<printer name>/, one file per job as it was sent, plus a line per job in jobs.log.
using System;
using System.IO;
using System.Linq;

namespace RawPrint
{
    public interface IPrinter
    {
        void PrintRawFile(string printer, string path, string documentName, bool paused);

        void PrintRawStream(string printer, Stream stream, string documentName, bool paused);
    }

    public class Printer : IPrinter
    {
        public void PrintRawFile(string printer, string path, string documentName, bool paused)
        {
            using (var stream = File.OpenRead(path))
            {
                PrintRawStream(printer, stream, documentName, paused);
            }
        }

        public void PrintRawStream(string printer, Stream stream, string documentName, bool paused)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printer-out", printer);
            Directory.CreateDirectory(folder);
            var safeName = new string(documentName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var job = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + safeName;
            using (var file = File.Create(Path.Combine(folder, job)))
            {
                stream.CopyTo(file);
            }
            File.AppendAllText(Path.Combine(folder, "jobs.log"), $"{job}\traw\tbytes={new FileInfo(Path.Combine(folder, job)).Length}\tpaused={paused}\n");
        }
    }
}
