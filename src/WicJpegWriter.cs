/*
 * Assembles one 24-bit image from successive bands of packed BGR rows, then encodes it as a JPEG
 * at the given quality and writes the DPI into the JFIF header. Construct it with the final size,
 * call WriteLines from top to bottom until every row is filled, call Commit, then Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfToJpg
{
    /// <summary>
    /// 띠로 받은 BGR 24비트 줄을 한 장의 비트맵에 모아 Commit 때 JPG로 저장한다.
    /// Commit 하지 않으면 파일을 남기지 않는다.
    /// </summary>
    sealed class WicJpegWriter : IDisposable
    {
        readonly string path;
        readonly int quality;
        readonly int dpi;
        readonly Bitmap bmp;
        int row; // 다음에 채울 줄

        public WicJpegWriter(string path, int width, int height, int dpi, int quality)
        {
            this.path = path;
            this.quality = quality;
            this.dpi = dpi;
            bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            bmp.SetResolution(dpi, dpi);
        }

        /// <summary>다음 lines줄(한 줄 width×3바이트, 줄 사이 여백 없음)</summary>
        public void WriteLines(byte[] band, int lines)
        {
            // Band rows are packed at width×3 bytes, but bitmap rows use Stride, which can be
            // padded; for example, width 10 gives 30 bytes but a stride of 32, so each row is
            // copied separately.
            int w = bmp.Width * 3;
            var data = bmp.LockBits(new Rectangle(0, row, bmp.Width, lines), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < lines; y++)
                    Marshal.Copy(band, y * w, data.Scan0 + y * data.Stride, w);
            }
            finally { bmp.UnlockBits(data); }
            row += lines;
        }

        public void Commit()
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var p = new EncoderParameters(1))
            {
                p.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bmp.Save(path, jpeg, p);
            }
            // libgdiplus(Mono)는 해상도를 JFIF 머리에 적지 않으므로 직접 적는다(단위 1 = DPI)
            using (var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                var head = new byte[18];
                // Patches the header only if byte 3 is the APP0 marker 0xE0 and bytes 6–10 read
                // "JFIF\0"; otherwise the file stays as encoded.
                if (f.Read(head, 0, 18) < 18 || head[3] != 0xE0 || System.Text.Encoding.ASCII.GetString(head, 6, 5) != "JFIF\0") return;
                f.Position = 13;
                // Byte 13 is the density unit, followed by big-endian 16-bit X and Y densities;
                // for example, dpi 300 writes 1, 0x01, 0x2C, 0x01, 0x2C.
                f.Write(new byte[] { 1, (byte)(dpi >> 8), (byte)dpi, (byte)(dpi >> 8), (byte)dpi }, 0, 5);
            }
        }

        public void Dispose() => bmp.Dispose();
    }
}
