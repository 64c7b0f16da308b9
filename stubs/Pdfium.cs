// Stand-in: the calls into PDFium (bblanchon.PDFium.Linux) behind the Windows.Data.Pdf stand-in.
// PDFium is not thread-safe, so every call runs under one lock.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Windows
{
    static class Pdfium
    {
        public static readonly object Gate = new object();

        static Pdfium()
        {
            lock (Gate) FPDF_InitLibrary();
        }

        /// <summary>파일 이름은 UTF-8로 넘긴다(한글 이름).</summary>
        public static IntPtr Load(string path)
        {
            var name = Encoding.UTF8.GetBytes(path + "\0");
            lock (Gate)
            {
                var doc = FPDF_LoadDocument(name, null);
                if (doc != IntPtr.Zero) return doc;
                switch (FPDF_GetLastError())
                {
                    case 4: throw new COMException("암호가 걸린 PDF입니다.", unchecked((int)0x8007052B));
                    case 3: throw new COMException("PDF 형식이 아닙니다.", unchecked((int)0x8007000D));
                    default: throw new COMException("PDF를 열 수 없습니다.", unchecked((int)0x80004005));
                }
            }
        }

        [DllImport("pdfium")] static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] static extern IntPtr FPDF_LoadDocument(byte[] path, string password);
        [DllImport("pdfium")] static extern uint FPDF_GetLastError();
        [DllImport("pdfium")] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium")] public static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium")] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium")] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] public static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport("pdfium")] public static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport("pdfium")] public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport("pdfium")] public static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport("pdfium")] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport("pdfium")] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium")] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    }
}
