/*
 * Turns one PDF into JPG files through the Windows.Data.Pdf API. ConvertAsync settles the output
 * folder, picks pages through PageSelector and hands each page to RenderPageAsync. That method
 * cuts the page into horizontal bands and each band into tiles no wider than TileMax.
 * RenderTileAsync renders a tile to an in-memory BMP and decodes it to BGRA, and CopyBgraToBgr
 * packs it into one shared band buffer that WicJpegWriter appends as rows. ForBatch and OutputDir
 * decide where files go, and ErrorText turns exceptions into short messages stored in a
 * ConvertResult instead of being thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PdfToJpg
{
    /// <summary>
    /// One report per page; PageIndex runs from 1 to PageTotal over the selected pages, not over
    /// the PDF's own page numbers.
    /// </summary>
    class ConvertProgress
    {
        public string File;
        public int PageIndex;   // 고른 쪽 가운데 몇 번째
        public int PageTotal;
    }

    /// <summary>
    /// Ok and Canceled never both end up true; Pages counts JPGs fully written, so a canceled run
    /// still tells how many finished.
    /// </summary>
    class ConvertResult
    {
        public bool Ok;
        public bool Canceled;
        public int Pages;
        public string OutDir;
        public string Error;    // 실패 사유
    }

    /// <summary>
    /// PDF 한 파일을 JPG 파일들로 바꾼다.
    /// 쪽은 BMP로 받아 WicJpegWriter로 JPG를 쓴다.
    /// 큰 쪽은 타일과 띠로 나눠 그려 바이트 배열이 너무 커지지 않게 한다.
    /// </summary>
    static class Converter
    {
        /// <summary>
        /// Also caps how many rows one band may hold.
        /// </summary>
        const int TileMax = 4096; // 타일 한 변 상한(픽셀)
        /// <summary>
        /// bandH is picked so that W*3*bandH stays within this, but never below 64 rows.
        /// </summary>
        const long BandBytesMax = 96L * 1024 * 1024; // 띠 바이트 상한

        /// <summary>
        /// Opens the document only to read its page count; failures reach the caller as exceptions.
        /// </summary>
        public static async Task<int> CountPagesAsync(string path)
        {
            return (int)(await OpenAsync(path)).PageCount;
        }

        static async Task<Windows.Data.Pdf.PdfDocument> OpenAsync(string path)
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            return await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        }

        /// <summary>PDF 이름 폴더 경로(확장자만 뺀 이름. 폴더는 만들지 않음)</summary>
        public static string NameDir(string pdf)
        {
            // Example: C:\docs\a.pdf gives C:\docs\a.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pdf)),
                Path.GetFileNameWithoutExtension(pdf));
        }

        /// <summary>
        /// 여러 파일을 묶어 바꿀 때, 하위 폴더 저장이 첫 파일 기준이면 첫 PDF의 이름 폴더로 모은다.
        /// 원래 설정은 그대로 두고 사본만 바꾼다.
        /// </summary>
        public static Settings ForBatch(Settings s, string firstPdf)
        {
            // Returns the same instance unless the mode is Sub, SubFirst is set and a first file
            // is given. Example: first file C:\in\a.pdf turns the copy into Fixed with FixedDir
            // C:\in\a, so every PDF in the batch lands there.
            if (s.SaveTo != SaveMode.Sub || !s.SubFirst || firstPdf == null) return s;
            var x = s.Clone();
            x.SaveTo = SaveMode.Fixed;
            x.FixedDir = NameDir(firstPdf);
            return x;
        }

        /// <summary>이 파일의 출력 폴더</summary>
        public static string OutputDir(string pdf, Settings s)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(pdf));
            string name = Path.GetFileNameWithoutExtension(pdf);
            // Any mode other than Same or Fixed falls to the default and is treated as Sub.
            switch (s.SaveTo)
            {
                case SaveMode.Same:  return dir;
                // FixedDir is not checked here; ConvertAsync rejects a blank one before calling
                // this.
                case SaveMode.Fixed: return s.FixedDir;
                default: return Path.Combine(dir, name); // Sub: PDF 이름 폴더
            }
        }

        /// <summary>
        /// 열기·저장 오류를 알기 쉬운 문장으로 바꾼다.
        /// </summary>
        public static string ErrorText(Exception ex)
        {
            // Checks run top to bottom and the first match wins. FileNotFoundException is an
            // IOException, so it must be tested before the generic save-failure branch. The
            // unchecked casts let the codes be compared as signed HResult ints.
            int h = ex.HResult;
            if (h == unchecked((int)0x8007052B) || h == unchecked((int)0x80070056))
                return "암호 PDF";
            if (ex is FileNotFoundException || h == unchecked((int)0x80070002))
                return "파일 없음";
            if (ex is UnauthorizedAccessException || h == unchecked((int)0x80070005))
                return "접근 권한 없음";
            if (h == unchecked((int)0x80070020))
                return "다른 프로그램이 사용 중";
            if (h == unchecked((int)0x8007000E) || ex is OutOfMemoryException)
                return "메모리 부족(해상도를 낮춰 보세요)";
            if (ex is InvalidDataException)
                return ex.Message;
            if (ex is IOException)
                return "저장 실패: " + ex.Message;
            if (h == unchecked((int)0x80004005) || h == unchecked((int)0x8007000D))
                return "열 수 없는 PDF";
            // Anything not matched above shows its own Message.
            return ex.Message;
        }

        public static async Task<ConvertResult> ConvertAsync(string pdf, Settings s,
            IProgress<ConvertProgress> progress, CancellationToken ct)
        {
            // Every exit returns this object; exceptions become its fields and are not rethrown.
            var r = new ConvertResult();
            try
            {
                // Checked before the PDF is opened, so no file work starts; the message reaches
                // r.Error through ErrorText.
                if (s.SaveTo == SaveMode.Fixed && string.IsNullOrWhiteSpace(s.FixedDir))
                    throw new InvalidOperationException("지정 폴더를 고르세요.");

                var doc = await OpenAsync(pdf);
                int count = (int)doc.PageCount;
                // Page numbers are 1-based here, hence page - 1 at GetPage.
                var pages = PageSelector.Select(s.Pages, s.Range, count);
                // Returns before any folder is created, with Ok still false.
                if (pages.Count == 0) { r.Error = "고른 쪽이 없음"; return r; }

                string outDir = OutputDir(pdf, s);
                // Several PDFs can share one folder; creating an existing folder is harmless.
                Directory.CreateDirectory(outDir);
                r.OutDir = outDir;
                string baseName = Path.GetFileNameWithoutExtension(pdf);

                for (int i = 0; i < pages.Count; i++)
                {
                    // Checked between pages. A cancel during a page is thrown from RenderPageAsync
                    // and caught below as OperationCanceledException, and both paths end with
                    // Canceled set.
                    if (ct.IsCancellationRequested) { r.Canceled = true; return r; }
                    // Reported before the page is rendered, so PageIndex names the page now in
                    // progress.
                    progress?.Report(new ConvertProgress { File = pdf, PageIndex = i + 1, PageTotal = pages.Count });

                    int page = pages[i];
                    // The name is the PDF name, an underscore and PageSelector.Number's text for
                    // the page, so a second run with the same settings targets the same files.
                    string target = Path.Combine(outDir, baseName + "_" + PageSelector.Number(page, count) + ".jpg");
                    using (var p = doc.GetPage((uint)(page - 1)))
                        await RenderPageAsync(p, target, s.Dpi, s.Quality, ct);
                    // Counted only after the JPG has been moved into place.
                    r.Pages++;
                }
                r.Ok = true;
            }
            catch (OperationCanceledException) { r.Canceled = true; }
            catch (Exception ex) { r.Error = ErrorText(ex); }
            return r;
        }

        /// <summary>
        /// 쪽 하나를 JPG로. 띠마다 타일을 그려 모은 뒤 한 띠씩 이어 쓴다.
        /// 임시 파일(.part)에 쓰고 다 쓰면 목표 이름으로 옮긴다.
        /// </summary>
        static async Task RenderPageAsync(Windows.Data.Pdf.PdfPage page, string target,
            int dpi, int quality, CancellationToken ct)
        {
            // Example: dpi 300 gives scale 3.125, and a page 816 by 1056 units wide and high
            // becomes W 2550 and H 3300.
            double scale = dpi / 96.0; // WinRT 옵션은 96DPI 기준 배율
            int W = Math.Max(1, (int)Math.Round(page.Size.Width * scale));
            int H = Math.Max(1, (int)Math.Round(page.Size.Height * scale));
            // For W 2550, 100663296 / 7650 is about 13158, capped to 4096, so the 3300-row page is
            // one band. A page 40000 pixels wide gets 838 rows per band and ten tiles across, the
            // last one 3136 wide.
            int bandH = (int)Math.Max(64, Math.Min(TileMax, BandBytesMax / ((long)W * 3)));
            // One buffer of W*3 bytes per row, reused for every band; a shorter last band fills
            // and writes only its first h rows.
            var band = new byte[(long)W * 3 * Math.Min(bandH, H)];

            // Writing to .part keeps any existing target intact until the new JPG is complete.
            string tmp = target + ".part";
            try
            {
                using (var jpg = new WicJpegWriter(tmp, W, H, dpi, quality))
                {
                    for (int y = 0; y < H; y += bandH)
                    {
                        int h = Math.Min(bandH, H - y);
                        for (int x = 0; x < W; x += TileMax)
                        {
                            // Checked per tile, so a cancel on a large page takes effect within
                            // one tile.
                            ct.ThrowIfCancellationRequested();
                            int w = Math.Min(TileMax, W - x);
                            await RenderTileAsync(page, scale, x, y, w, h, band, W);
                        }
                        // All tiles of the band must be in place first, because rows are written
                        // whole and in order from the top.
                        jpg.WriteLines(band, h);
                    }
                    // Commit runs only after every band is written; the rename waits until the
                    // using block has closed the file.
                    jpg.Commit();
                }
                // Deletes an old target first, since File.Move fails when the destination exists.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            finally
            {
                // After a successful move the .part is already gone; after a failure or cancel it
                // is removed, and a delete error is swallowed so the original exception still
                // propagates.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// 타일 하나(x,y,w,h)를 흰 바탕의 BMP로 그려 BGRA로 읽고,
        /// 띠의 (x, 0) 자리에 BGR 24비트로 옮긴다.
        /// </summary>
        static async Task RenderTileAsync(Windows.Data.Pdf.PdfPage page, double scale,
            int x, int y, int w, int h, byte[] band, int bandW)
        {
            // SourceRect is in page units, so pixel positions are divided by scale; with scale
            // 3.125 a tile at x 4096 starts at 1310.72. The destination asks for exactly w by h
            // pixels, and the white background fills transparent areas.
            var opt = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                SourceRect = new Windows.Foundation.Rect(x / scale, y / scale, w / scale, h / scale),
                DestinationWidth = (uint)w,
                DestinationHeight = (uint)h,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
                BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
            };
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                await page.RenderToStreamAsync(stream, opt);
                // Rewinds so the decoder reads the BMP from its first byte.
                stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                // Bgra8 with alpha ignored gives 4 bytes per pixel and rows width*4 bytes long,
                // which is the layout CopyBgraToBgr expects.
                var pixels = await decoder.GetPixelDataAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                    new Windows.Graphics.Imaging.BitmapTransform(),
                    Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
                byte[] tile = pixels.DetachPixelData();
                // Passes the decoded size rather than w and h, so a smaller decoded bitmap is
                // padded instead of read past its end.
                CopyBgraToBgr(tile, (int)decoder.PixelWidth, (int)decoder.PixelHeight, band, bandW, x, w, h);
            }
        }

        /// <summary>
        /// 타일의 BGRA를 dst의 (dstX, 0)~(dstX+w-1, h-1)에 BGR 24비트로 옮긴다.
        /// 타일이 모자라는 오른쪽·아래는 흰색으로 채운다.
        /// </summary>
        static unsafe void CopyBgraToBgr(byte[] src, int srcW, int srcH, byte[] dst,
            int dstW, int dstX, int w, int h)
        {
            // Only the overlap of the tile and the requested area is copied; srcW 2549 with w 2550
            // leaves the last column white.
            int cw = Math.Min(w, srcW);
            int ch = Math.Min(h, srcH);
            fixed (byte* sp = src, dp = dst)
            {
                for (int yy = 0; yy < h; yy++)
                {
                    // Band rows are dstW*3 bytes with no padding; long arithmetic keeps large
                    // offsets from overflowing int.
                    byte* d = dp + ((long)yy * dstW + dstX) * 3;
                    if (yy >= ch) // 타일보다 아래는 흰색
                    {
                        for (int i = 0; i < w * 3; i++) d[i] = 255;
                        continue;
                    }
                    // Start of the source row; each pixel's fourth byte, alpha, is skipped.
                    byte* s = sp + (long)yy * srcW * 4;
                    int xx = 0;
                    for (; xx < cw; xx++)
                    {
                        *d++ = *s;
                        *d++ = s[1];
                        *d++ = s[2];
                        s += 4;
                    }
                    for (; xx < w; xx++) // 타일보다 오른쪽은 흰색
                    {
                        *d++ = 255;
                        *d++ = 255;
                        *d++ = 255;
                    }
                }
            }
        }
    }
}
