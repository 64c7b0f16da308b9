// Stand-in for the Windows Runtime types that PdfToJpg.Converter calls (Windows.Data.Pdf,
// Windows.Storage, Windows.Graphics.Imaging, Windows.Foundation, Windows.UI), with only those
// members. Pages are drawn by PDFium; a rendered tile travels as a 32-bit BMP, as on Windows.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public struct Size
    {
        public double Width, Height;
        public Size(double width, double height) { Width = width; Height = height; }
    }

    public struct Rect
    {
        public double X, Y, Width, Height;
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; private set; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("파일이 없습니다.", path);
            return Task.FromResult(new StorageFile { Path = System.IO.Path.GetFullPath(path) });
        }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();
        public void Seek(ulong position) => Data.Position = (long)position;
        public void Dispose() => Data.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Storage.Streams;

    public sealed class PdfDocument
    {
        internal IntPtr Handle;

        PdfDocument(IntPtr handle) { Handle = handle; }

        // WinRT의 PdfDocument에는 Dispose가 없으므로 GC가 닫는다.
        ~PdfDocument()
        {
            lock (Pdfium.Gate) Pdfium.FPDF_CloseDocument(Handle);
        }

        public static Task<PdfDocument> LoadFromFileAsync(Windows.Storage.StorageFile file)
        {
            return Task.FromResult(new PdfDocument(Pdfium.Load(file.Path)));
        }

        public uint PageCount
        {
            get { lock (Pdfium.Gate) return (uint)Pdfium.FPDF_GetPageCount(Handle); }
        }

        public PdfPage GetPage(uint index)
        {
            lock (Pdfium.Gate)
            {
                var page = Pdfium.FPDF_LoadPage(Handle, (int)index);
                if (page == IntPtr.Zero) throw new ArgumentOutOfRangeException(nameof(index));
                // 쪽 크기는 1/96인치 단위(PDF 포인트 × 96 / 72)
                var size = new Windows.Foundation.Size(Pdfium.FPDF_GetPageWidth(page) * 96 / 72, Pdfium.FPDF_GetPageHeight(page) * 96 / 72);
                return new PdfPage(this, page, size);
            }
        }
    }

    public sealed class PdfPageRenderOptions
    {
        public Windows.Foundation.Rect SourceRect { get; set; }
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
        public Guid BitmapEncoderId { get; set; }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly PdfDocument doc; // 쪽이 살아 있는 동안 문서를 닫지 않게 잡아 둔다
        IntPtr handle;

        internal PdfPage(PdfDocument doc, IntPtr handle, Windows.Foundation.Size size)
        {
            this.doc = doc;
            this.handle = handle;
            Size = size;
        }

        public Windows.Foundation.Size Size { get; }

        /// <summary>SourceRect 부분만 DestinationWidth × DestinationHeight로 그려 BMP로 쓴다.</summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options)
        {
            int w = (int)options.DestinationWidth, h = (int)options.DestinationHeight;
            var src = options.SourceRect;
            double sx = w / src.Width, sy = h / src.Height;
            var c = options.BackgroundColor;
            var pixels = new byte[(long)w * h * 4];
            lock (Pdfium.Gate)
            {
                var bmp = Pdfium.FPDFBitmap_Create(w, h, 0);
                if (bmp == IntPtr.Zero) throw new OutOfMemoryException();
                try
                {
                    Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B));
                    // 쪽 전체를 이 배율로 놓되 SourceRect의 왼쪽 위가 (0, 0)에 오게 한다
                    Pdfium.FPDF_RenderPageBitmap(bmp, handle, (int)Math.Round(-src.X * sx), (int)Math.Round(-src.Y * sy),
                        (int)Math.Round(Size.Width * sx), (int)Math.Round(Size.Height * sy), 0, 0x01);
                    IntPtr buf = Pdfium.FPDFBitmap_GetBuffer(bmp);
                    int stride = Pdfium.FPDFBitmap_GetStride(bmp);
                    for (int y = 0; y < h; y++)
                        Marshal.Copy(buf + y * stride, pixels, y * w * 4, w * 4);
                }
                finally { Pdfium.FPDFBitmap_Destroy(bmp); }
            }
            var wr = new BinaryWriter(output.Data);
            // BITMAPFILEHEADER + BITMAPINFOHEADER, 32비트, 위에서 아래로(높이가 음수)
            wr.Write((ushort)0x4D42); wr.Write(54 + pixels.Length); wr.Write(0); wr.Write(54);
            wr.Write(40); wr.Write(w); wr.Write(-h); wr.Write((ushort)1); wr.Write((ushort)32);
            wr.Write(0); wr.Write(pixels.Length); wr.Write(3780); wr.Write(3780); wr.Write(0); wr.Write(0);
            wr.Write(pixels);
            wr.Flush();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            lock (Pdfium.Gate)
            {
                if (handle != IntPtr.Zero) Pdfium.FPDF_ClosePage(handle);
                handle = IntPtr.Zero;
            }
            GC.KeepAlive(doc);
        }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }
    public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }

    public sealed class BitmapTransform { }

    public static class BitmapEncoder
    {
        public static Guid BmpEncoderId { get; } = new Guid("0af1d87e-fcfe-4188-bdeb-a7906471cbe3");
    }

    public sealed class PixelDataProvider
    {
        readonly byte[] data;
        internal PixelDataProvider(byte[] data) { this.data = data; }
        public byte[] DetachPixelData() => data;
    }

    /// <summary>PdfPage.RenderToStreamAsync가 쓰는 꼴의 BMP(32비트, 위에서 아래로)만 읽는다.</summary>
    public sealed class BitmapDecoder
    {
        byte[] pixels;

        public uint PixelWidth { get; private set; }
        public uint PixelHeight { get; private set; }

        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            var rd = new BinaryReader(stream.Data);
            var head = rd.ReadBytes(54);
            if (head.Length < 54 || head[0] != 'B' || head[1] != 'M' || BitConverter.ToUInt16(head, 28) != 32 || BitConverter.ToInt32(head, 22) >= 0)
                throw new InvalidDataException("위에서 아래로 쌓인 32비트 BMP가 아닙니다.");
            stream.Data.Position += BitConverter.ToInt32(head, 10) - 54;
            int w = BitConverter.ToInt32(head, 18), h = BitConverter.ToInt32(head, 22);
            var rows = rd.ReadBytes(w * -h * 4);
            var d = new BitmapDecoder { PixelWidth = (uint)w, PixelHeight = (uint)-h, pixels = rows };
            return Task.FromResult(d);
        }

        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
            BitmapTransform transform, ExifOrientationMode exif, ColorManagementMode color)
        {
            return Task.FromResult(new PixelDataProvider(pixels));
        }
    }
}
