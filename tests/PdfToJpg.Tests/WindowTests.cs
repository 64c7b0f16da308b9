/*
 * Drives MainForm as a real, shown window and reads results from its ListView and status bar. Page
 * counts and conversions finish later, so the tests wait with Gui.Pump. Each test starts in a
 * fresh sandbox, so a window reads only the settings saved earlier in the same test.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfToJpg.Tests
{
    /// <summary>The main window's jobs, through MainForm as Program makes it.</summary>
    public class WindowTests : Sandbox
    {
        MainForm Open(params string[] files)
        {
            var f = new MainForm(Settings.Load(), files);
            f.Show();
            return f;
        }

        /// <summary>
        /// The ListView is expected exactly two container levels below the form; Single throws if
        /// the layout moves it or adds another.
        /// </summary>
        static ListView List(Form f) => f.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Control>()).SelectMany(c => c.Controls.OfType<ListView>()).Single();
        static string Status(Form f) => f.Controls.OfType<StatusStrip>().Single().Items[0].Text;

        [Fact]
        public void StartListsGivenPdfsWithPageCounts()
        {
            using (var f = Open(Pdf("보고서.pdf", 3)))
            {
                var list = List(f);
                // The page column fills in after the form opens, so the test pumps messages until
                // it reads 3.
                Assert.True(Gui.Pump(() => list.Items[0].SubItems[1].Text == "3"));
                Assert.Equal("보고서.pdf", list.Items[0].Text);
                Assert.True(Gui.Pump(() => Status(f) == "PDF 1개 · 3쪽"));
            }
        }

        [Fact]
        public void AddSkipsOthersMergesRepeatsAndRemoves()
        {
            string a = Pdf("a.pdf", 2), b = Pdf("b.pdf", 3), c = Pdf("c.pdf", 1);
            File.WriteAllText(At("note.txt"), "x");
            // The arguments include a non-PDF, a missing file and a quoted copy of a, yet only a
            // is listed: quotes are stripped, repeats merged and the others skipped.
            using (var f = Open(a, At("note.txt"), At("gone.pdf"), "\"" + a + "\""))
            {
                var list = List(f);
                Assert.Single(list.Items.Cast<ListViewItem>());
                var drop = new DataObject(DataFormats.FileDrop, new[] { b, c, a });
                // a is already listed, so the drop adds only b and c after it, and the status sums
                // 2 + 3 + 1 = 6 pages.
                Gui.Raise(f, "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal(new[] { "a.pdf", "b.pdf", "c.pdf" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.True(Gui.Pump(() => Status(f) == "PDF 3개 · 6쪽"));

                var x = list.Items[0].SubItems[4].Bounds;
                // A left click at the centre of sub-item 4 in the first row removes that row.
                Gui.Raise(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x.X + x.Width / 2, x.Y + x.Height / 2, 0));
                Assert.Equal(new[] { "b.pdf", "c.pdf" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

                list.Items[1].Selected = true;
                // Delete removes the selected row, c.pdf, and the status updates at once without
                // pumping.
                Gui.Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Assert.Equal(new[] { "b.pdf" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal("PDF 1개 · 3쪽", Status(f));

                Gui.Click(f, "목록 지우기");
                Assert.Empty(list.Items);
                Assert.Equal("PDF 0개 · 0쪽", Status(f));
            }
        }

        [Fact]
        public void ConvertWritesEachPdfsPagesAndRefusesAnEmptyRange()
        {
            string a = Pdf("a.pdf", 2), b = Pdf("b.pdf", 12);
            using (var f = Open(a, b))
            {
                var list = List(f);
                // Waits until b's 12 pages are counted before changing options and converting.
                Assert.True(Gui.Pump(() => list.Items[1].SubItems[1].Text == "12"));
                Gui.Find<RadioButton>(f, "원본과 같은 위치").Checked = true;
                Gui.Find<RadioButton>(f, "150").Checked = true;
                Gui.Find<CheckBox>(f, "변환 후 폴더 열기").Checked = false;

                Gui.Find<RadioButton>(f, "범위").Checked = true;
                // Range mode with the range box still empty opens exactly one modal form and
                // leaves the first PDF at "대기".
                Assert.Single(Gui.Click(f, "변환"));
                Assert.Equal("대기", list.Items[0].SubItems[3].Text);

                Gui.Find<RadioButton>(f, "전체").Checked = true;
                Gui.Click(f, "변환");
                Assert.True(Gui.Pump(() => Status(f) == "PDF 2개 중 2개 완료"));
                Assert.Equal(new[] { "완료 2장", "완료 12장" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text));
                Assert.True(File.Exists(At("a_1.jpg")) && File.Exists(At("a_2.jpg")));
                // 12 pages give two-digit numbers, b_01 to b_12, while the two-page a keeps a_1
                // and a_2.
                Assert.Equal(12, Directory.GetFiles(Dir, "b_*.jpg").Length);
                // At 150 dpi a 612 x 792 point page becomes 612 * 150 / 72 = 1275 by 792 * 150 /
                // 72 = 1650 pixels.
                using (var jpg = new Bitmap(At("b_01.jpg"))) Assert.Equal(new Size(1275, 1650), jpg.Size);
            }
        }

        [Fact]
        public void RightClickMenuRegistersAndUnregisters()
        {
            using (var f = Open())
            {
                Gui.Click(f, "등록");
                Assert.Equal(AppInfo.ExePath, ShellMenu.RegisteredExe());
                // The button's hint names the entries as Explorer shows them.
                var tip = (ToolTip)typeof(MainForm).GetField("tip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\SystemFileAssociations\.pdf\shell\WelsaLio1Here"))
                    Assert.Contains("[" + k.GetValue("MUIVerb") + "]", tip.GetToolTip(Gui.Find<Button>(f, "등록")));
                Assert.True(Gui.Find<Button>(f, "해제").Enabled);
                Gui.Click(f, "해제");
                Assert.False(ShellMenu.IsRegistered);
                Assert.False(Gui.Find<Button>(f, "해제").Enabled);
            }
        }

        [Fact]
        public void OptionsAndBoundsSurviveARestart()
        {
            using (var f = Open())
            {
                Gui.Find<RadioButton>(f, "범위").Checked = true;
                // The first TextBox found with empty text is taken to be the range box.
                Gui.Find<TextBox>(f, "").Text = "2-4";
                Gui.Find<RadioButton>(f, "300").Checked = true;
                Gui.Find<RadioButton>(f, "70").Checked = true;
                Gui.Find<RadioButton>(f, "지정 폴더").Checked = true;
                Gui.Find<CheckBox>(f, "변환 후 폴더 열기").Checked = false;
                f.Bounds = new Rectangle(40, 30, 760, 700);
                // Closing stores the options and bounds; the second Open reads them back through
                // Settings.Load.
                f.Close();
            }
            using (var f = Open())
            {
                Assert.True(Gui.Find<RadioButton>(f, "범위").Checked);
                Assert.NotNull(Gui.Find<TextBox>(f, "2-4"));
                Assert.True(Gui.Find<RadioButton>(f, "300").Checked);
                Assert.True(Gui.Find<RadioButton>(f, "70").Checked);
                Assert.True(Gui.Find<RadioButton>(f, "지정 폴더").Checked);
                Assert.False(Gui.Find<CheckBox>(f, "변환 후 폴더 열기").Checked);
                // Only the size is compared; the position set through Bounds is not checked.
                Assert.Equal(new Size(760, 700), f.Size);
            }
        }
    }
}
