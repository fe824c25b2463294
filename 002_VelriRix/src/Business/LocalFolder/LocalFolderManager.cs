using VelriRix.Properties;
using System;
using System.IO;
using System.Linq;

namespace VelriRix.Business.LocalFolder
{
    public class LocalFolderManager
    {
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        public string Write(string rootFolder, string subfolder, string fileName, byte[] bytes)
        {
            var safeSubfolder = SanitizeSubfolder(subfolder);
            var safeFileName = SanitizeSegment(fileName);
            var dest = string.IsNullOrEmpty(safeSubfolder)
                ? Path.Combine(rootFolder, safeFileName)
                : Path.Combine(rootFolder, safeSubfolder, safeFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.WriteAllBytes(dest, bytes);
            return dest;
        }

        // Each "/" or "\" produces a real directory level (so a template like
        // "1-XML/application/x-www-form-urlencoded" becomes 1-XML\application\x-www-form-urlencoded),
        // and every segment is sanitized so a stray "in/valid*" value still yields a valid path inside the root folder.
        private static string SanitizeSubfolder(string subfolder)
        {
            if (string.IsNullOrEmpty(subfolder)) return subfolder;
            return Path.Combine(subfolder
                .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(SanitizeSegment)
                .ToArray());
        }

        private static string SanitizeSegment(string segment)
        {
            if (string.IsNullOrEmpty(segment)) return segment;
            // "." and ".." (also with trailing dots or spaces, which Windows drops) would name the folder itself or its parent.
            if (segment.Trim('.', ' ').Length == 0) return new string('_', segment.Length);
            return new string(segment.Select(c => InvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
        }
    }
}
