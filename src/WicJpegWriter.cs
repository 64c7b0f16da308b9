using System;
using System.Drawing;
using System.Drawing.Imaging;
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
        readonly Bitmap bmp;
        int row; // 다음에 채울 줄

        public WicJpegWriter(string path, int width, int height, int dpi, int quality)
        {
            this.path = path;
            this.quality = quality;
            bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            bmp.SetResolution(dpi, dpi);
        }

        /// <summary>다음 lines줄(한 줄 width×3바이트, 줄 사이 여백 없음)</summary>
        public void WriteLines(byte[] band, int lines)
        {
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
        }

        public void Dispose() => bmp.Dispose();
    }
}
