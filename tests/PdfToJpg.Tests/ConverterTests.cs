using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace PdfToJpg.Tests
{
    public class ConverterTests : Sandbox
    {
        static ConvertResult Run(string pdf, Settings s, IProgress<ConvertProgress> progress = null, CancellationToken ct = default(CancellationToken))
        {
            return Converter.ConvertAsync(pdf, s, progress, ct).GetAwaiter().GetResult();
        }

        /// <summary>Cancels as the second page starts, so that page stops inside its drawing.</summary>
        class CancelAtSecondPage : IProgress<ConvertProgress>
        {
            public readonly CancellationTokenSource Source = new CancellationTokenSource();
            public void Report(ConvertProgress p) { if (p.PageIndex == 2) Source.Cancel(); }
        }

        [Fact]
        public void AWidePageAt1000DpiIsDrawnWholeAcrossItsTiles()
        {
            // 400 x 100 pt at 1000 DPI is 5556 x 1389 px; the box lies at x 4444-5000, y 555-1111 px, past the first tile.
            string pdf = Pdf("wide.pdf", 1, 400, 100, new RectangleF(320, 20, 40, 40));
            var r = Run(pdf, new Settings { SaveTo = SaveMode.Same, Dpi = 1000 });
            Assert.True(r.Ok, r.Error);
            using (var jpg = new Bitmap(At("wide_1.jpg")))
            {
                Assert.Equal(new Size(5556, 1389), jpg.Size);
                Assert.Equal(1000, (int)Math.Round(jpg.HorizontalResolution));
                Assert.True(jpg.GetPixel(4722, 833).GetBrightness() < 0.2f);
                foreach (var p in new[] { new Point(4300, 833), new Point(4090, 833), new Point(4100, 833), new Point(5300, 833), new Point(4722, 300) })
                    Assert.True(jpg.GetPixel(p.X, p.Y).GetBrightness() > 0.9f, p.ToString());
            }
        }

        [Fact]
        public void QualityAndSaveModesShapeTheOutput()
        {
            string a = Pdf("a.pdf", 3), b = Pdf("b.pdf", 1);
            Assert.True(Run(a, new Settings { SaveTo = SaveMode.Same, Dpi = 150, Quality = 100 }).Ok);
            long big = new FileInfo(At("a_1.jpg")).Length;
            Assert.True(Run(a, new Settings { SaveTo = SaveMode.Sub, Dpi = 150, Quality = 50 }).Ok);
            Assert.True(new FileInfo(At(@"a/a_1.jpg")).Length < big);
            Assert.True(File.Exists(At("a/a_3.jpg")));

            var batch = Converter.ForBatch(new Settings { SubFirst = true, Pages = PageMode.First }, a);
            Assert.Equal(At("a"), Run(b, batch).OutDir);
            Assert.True(File.Exists(At("a/b_1.jpg")));
            var fixedDir = new Settings { SaveTo = SaveMode.Fixed, FixedDir = At("out") };
            Assert.Equal(At("out"), Run(b, fixedDir).OutDir);
            Assert.True(File.Exists(At("out/b_1.jpg")));
        }

        [Fact]
        public void FailuresAndCancellingEndWithTheirReasons()
        {
            string pdf = Pdf("a.pdf", 2);
            File.WriteAllText(At("fake.pdf"), "no pdf here");
            Process.Start("qpdf", $"--encrypt user owner 256 -- \"{pdf}\" \"{At("locked.pdf")}\"").WaitForExit();
            Assert.Equal("지정 폴더를 고르세요.", Run(pdf, new Settings { SaveTo = SaveMode.Fixed, FixedDir = " " }).Error);
            Assert.Equal("암호 PDF", Run(At("locked.pdf"), new Settings()).Error);
            Assert.Equal("열 수 없는 PDF", Run(At("fake.pdf"), new Settings()).Error);
            Assert.Equal("파일 없음", Run(At("gone.pdf"), new Settings()).Error);
            Assert.Equal("고른 쪽이 없음", Run(pdf, new Settings { Pages = PageMode.Range, Range = "5-9" }).Error);

            var stop = new CancelAtSecondPage();
            var r = Run(pdf, new Settings { SaveTo = SaveMode.Same }, stop, stop.Source.Token);
            Assert.True(r.Canceled && !r.Ok);
            Assert.Equal(1, r.Pages);
            Assert.True(File.Exists(At("a_1.jpg")) && !File.Exists(At("a_2.jpg")));
            Assert.Empty(Directory.GetFiles(Dir, "*.part", SearchOption.AllDirectories));
        }
    }
}
