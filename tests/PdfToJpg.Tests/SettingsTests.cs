/*
 * Checks page selection, range validation, file-number padding and the settings round trip; Save
 * and Load all go through the sandbox's temporary XDG_DATA_HOME.
 */
using System.IO;
using Xunit;

namespace PdfToJpg.Tests
{
    public class SettingsTests : Sandbox
    {
        /// <summary>
        /// The int is cast to PageMode; the data shows 0 as all pages, 1 as the first, 2 as odd, 3
        /// as even and 4 as the range. For "5, 1-3, 2, 7-9" over 8 pages, the result is sorted, the
        /// repeated 2 appears once and 9, past the last page, is dropped.
        /// </summary>
        [Theory]
        [InlineData(0, "", 4, new[] { 1, 2, 3, 4 })]
        [InlineData(1, "", 4, new[] { 1 })]
        [InlineData(2, "", 5, new[] { 1, 3, 5 })]
        [InlineData(3, "", 5, new[] { 2, 4 })]
        [InlineData(4, "5, 1-3, 2, 7-9", 8, new[] { 1, 2, 3, 5, 7, 8 })]
        public void SelectPicksThePagesOfEachMode(int mode, string range, int count, int[] pages)
        {
            Assert.Equal(pages, PageSelector.Select((PageMode)mode, range, count));
        }

        [Fact]
        public void ValidateRefusesWhatIsNotARange()
        {
            // Null means accepted, and spaces around numbers and commas are allowed.
            Assert.Null(PageSelector.Validate(" 1-3 , 5"));
            foreach (string bad in new[] { "", "a-3", "1-2-3", "0-2", "5-3", "3,,4" })
                Assert.NotNull(PageSelector.Validate(bad));
        }

        [Fact]
        public void NumberIsPaddedToThePageCountsWidth()
        {
            // The width comes from the digit count of the page total: 12 has two digits, so page 1
            // is "01"; 120 has three, so page 3 is "003".
            Assert.Equal("01", PageSelector.Number(1, 12));
            Assert.Equal("003", PageSelector.Number(3, 120));
        }

        [Fact]
        public void SaveAndLoadKeepEveryOptionAndFallBackToDefaults()
        {
            var s = new Settings { Pages = PageMode.Range, Range = "2-4", Dpi = 500, Quality = 60, SaveTo = SaveMode.Fixed, FixedDir = @"D:\out", SubFirst = true, OpenFolder = false, WinX = 5, WinY = 6, WinW = 700, WinH = 640, WinMax = true };
            s.Save();
            var t = Settings.Load();
            // Compares every public field, so any field set above that Save or Load drops fails
            // the test.
            foreach (var field in typeof(Settings).GetFields())
                Assert.Equal(field.GetValue(s), field.GetValue(t));

            // Takes the first file under the data folder, which relies on the settings file being
            // the only one there.
            string file = Directory.GetFiles(Path.Combine(Dir, "data"), "*", SearchOption.AllDirectories)[0];
            File.WriteAllText(file, "Dpi=96\nQuality=x\nPages=9\n\u0000\u0001");
            t = Settings.Load();
            // Each bad line falls back to its default: Dpi 96 to 200, Quality x to 90, Pages 9 to
            // All. The line of control characters must not break Load, and SaveTo and OpenFolder
            // keep Sub and true.
            Assert.Equal(new object[] { 200, 90, PageMode.All, SaveMode.Sub, true }, new object[] { t.Dpi, t.Quality, t.Pages, t.SaveTo, t.OpenFolder });

            File.Delete(file);
            Directory.CreateDirectory(file); // 읽을 수 없는 설정 파일
            // With the settings path now a folder, Load must still return defaults rather than
            // throw; WinW 0 is that default.
            Assert.Equal(0, Settings.Load().WinW);
        }
    }
}
