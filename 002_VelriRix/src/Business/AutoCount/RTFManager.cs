/*
 * Turns a string into an RTF document. Input whose first eight characters are hex digits encoding
 * a JPEG, PNG, BMP or GIF signature is decoded to bytes and loaded as an image. The image is
 * redrawn into an enhanced metafile, converted to Windows metafile bytes through GDI+ and GDI
 * interop via a temporary file, and embedded as hex picture data under a timestamp caption. Any
 * other input is escaped and written line by line as Arial paragraphs. The native calls make this
 * Windows-only.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace VelriRix.Business.AutoCount {

    public class RTFManager {

        [Flags]
        private enum EmfToWmfBitsFlags
        {
            EmfToWmfBitsFlagsDefault = 0x00000000,
            EmfToWmfBitsFlagsEmbedEmf = 0x00000001,
            EmfToWmfBitsFlagsIncludePlaceable = 0x00000002,
            EmfToWmfBitsFlagsNoXORClip = 0x00000004
        };

        /// <summary>
        /// GDI mapping mode values; the anisotropic one lets the converted WMF scale x and y
        /// independently and matches the 8 in \wmetafile8.
        /// </summary>
        private const int MM_ISOTROPIC = 7;
        private const int MM_ANISOTROPIC = 8;

        // Use interop to call the method necessary to convert the enhanced metafile to a WMF
        [DllImport("gdiplus.dll")]
        private static extern uint GdipEmfToWmfBits(IntPtr _hEmf, uint _bufferSize, byte[] _buffer, int _mappingMode, EmfToWmfBitsFlags _flags);
        /// <summary>
        /// Each handle returned by SetMetaFileBitsEx or CopyMetaFile must be released with
        /// DeleteMetaFile.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr SetMetaFileBitsEx(uint _bufferSize, byte[] _buffer);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CopyMetaFile(IntPtr hWmf, string filename);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteMetaFile(IntPtr hWmf);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr hEmf);

        /// <summary>
        /// Reads two characters per byte, so "FFD8" gives {0xFF, 0xD8}; an odd length throws on the
        /// last lone character, and a non-hex pair throws FormatException.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex) 
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        // GDI+ reads the stream as long as the image lives, so the stream stays open with it.
        private static Image ByteArrayToImage(byte[] byteArray) {
            return Image.FromStream(new MemoryStream(byteArray));
        }

        private static string convertImageToWmfHex(Image image) {
            // The bitmap copy only supplies a device context that the new metafile uses as its
            // reference device.
            Bitmap bitmap = new Bitmap(image);

            Metafile metafile = null;
            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                IntPtr hdc = graphics.GetHdc();
                metafile = new Metafile(hdc, EmfType.EmfOnly);
                graphics.ReleaseHdc(hdc);
            }


            using (Graphics graphics = Graphics.FromImage(metafile)) {
                graphics.DrawImage(image, 0, 0);
            }

            IntPtr henh = metafile.GetHenhmetafile();

            // Called first with a null buffer and zero size to learn the byte count, then again to
            // fill a buffer of that size.
            uint bSize = GdipEmfToWmfBits(henh, 0, null, MM_ANISOTROPIC, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
            byte[] buffer = new byte[bSize];
            GdipEmfToWmfBits(henh, bSize, buffer, MM_ANISOTROPIC, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);

            IntPtr hmf = SetMetaFileBitsEx(bSize, buffer);

            string tempName = System.IO.Path.GetTempFileName();
            // Writing the WMF to a temp file and reading it back yields the file-format bytes; the
            // handle CopyMetaFile returns is freed at once, followed by the other GDI objects.
            DeleteMetaFile(CopyMetaFile(hmf, tempName));
            DeleteMetaFile(hmf);
            DeleteEnhMetaFile(henh);
            metafile.Dispose();
            bitmap.Dispose();

            MemoryStream stream = new MemoryStream();
            byte[] data = File.ReadAllBytes(tempName);
            File.Delete(tempName);
            stream.Write(data, 0, data.Length);

            stream.Close();
            // BitConverter gives "0A-1B" style output; dropping the dashes leaves the plain
            // uppercase hex pairs that RTF picture data uses.
            return BitConverter.ToString(stream.ToArray()).Replace("-", string.Empty);
        }

        private static string ConvertImageToWmfRtf(Image image)
        {
            string hexString = convertImageToWmfHex(image);
            // RTF goal sizes are in twips, 15 per pixel at 96 DPI, so a 200-pixel-wide image gets
            // picwgoal 3000, about 2.08 inches.
            int picwgoal = image.Width * 15;
            int pichgoal = image.Height * 15;
            return $@"{{\pict\wmetafile8\picw{image.Width}\pich{image.Height}\picwgoal{picwgoal}\pichgoal{pichgoal} " + hexString + @"}";
        }

        public string GenerateRTF(string input) 
        {
            if (!IsHexEncodedImage(input)) {
                return GenerateTextRTF(input);
            }
            string picture;
            using (Image image = ByteArrayToImage(HexStringToByteArray(input)))
                picture = ConvertImageToWmfRtf(image);
            StringBuilder rtfContent = new StringBuilder();
            rtfContent.AppendLine(@"{\rtf1\ansi\deff0");
            rtfContent.AppendLine(@"{\fonttbl{\f0 Arial;}}");
            // The caption embeds the current local time, so identical input gives different output
            // on each call.
            rtfContent.AppendLine(@"\viewkind4\uc1\pard\fs20 " + String.Format(@"Image on {0}", DateTime.Now));
            rtfContent.AppendLine(@"\par");
            rtfContent.AppendLine(picture);
            rtfContent.AppendLine(@".\fs20\par");
            rtfContent.AppendLine("}");

            return rtfContent.ToString();
        }

       /// <summary>
       /// Only the first eight characters are tested, so input that passes can still fail later in
       /// HexStringToByteArray or Image.FromStream; BMP needs just its two-byte signature to match.
       /// </summary>
       private static bool IsHexEncodedImage(string value) {
            if (string.IsNullOrEmpty(value) || value.Length < 8) {
                return false;
            }

            for (int i = 0; i < 8; i++) {
                char c = value[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) {
                    return false;
                }
            }

            byte byte0 = Convert.ToByte(value.Substring(0, 2), 16);
            byte byte1 = Convert.ToByte(value.Substring(2, 2), 16);
            byte byte2 = Convert.ToByte(value.Substring(4, 2), 16);
            byte byte3 = Convert.ToByte(value.Substring(6, 2), 16);

            bool isJpeg = byte0 == 0xFF && byte1 == 0xD8 && byte2 == 0xFF; // JPEG signature
            bool isPng = byte0 == 0x89 && byte1 == 0x50 && byte2 == 0x4E && byte3 == 0x47; // PNG signature
            bool isBmp = byte0 == 0x42 && byte1 == 0x4D; // BMP signature
            bool isGif = byte0 == 0x47 && byte1 == 0x49 && byte2 == 0x46 && byte3 == 0x38; // GIF signature

            return isJpeg || isPng || isBmp || isGif;
        } 
        
        /// <summary>
        /// Null text throws on Replace, and a lone CR is kept as text. Backslashes are escaped
        /// before braces so the backslashes added for braces are not doubled, and every line, the
        /// last included, ends with \par.
        /// </summary>
        private static string GenerateTextRTF(string text) {
            text = text.Replace("\r\n", "\n");  // normalize CRLF → LF
            var lines = text.Split('\n');

            StringBuilder rtfContent = new StringBuilder();

            // Set all fonts to Arial
            rtfContent.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033{\fonttbl{\f0\fswiss\fcharset0 Arial;}}");
            rtfContent.Append(@"\viewkind4\uc1\pard\f0\fs20 ");

            // Add text with line breaks
            foreach (var line in lines) {
                rtfContent.Append(line.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}")); // Escape backslashes and braces
                rtfContent.Append(@"\par" + "\r\n"); // \par creates a new line in RTF
            }

            rtfContent.Append("}");

            return rtfContent.ToString();

        }






    }

}
