/*
 * Runs a snapshot mode controlled by environment variables. When IZ_SHOT names an output file,
 * Attach scales the form and subclasses its window so it can grow past the screen. On Shown, it
 * resizes the window to the design size times the scale, logs the sizes, waits, then captures the
 * window into a PNG at that path. Without IZ_SHOT, only IZ_TEST_SCALE is applied. The subclass
 * objects are kept in a static list so they live as long as the windows they hook.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfToJpg
{
    internal static class Shot
    {
        public static readonly string File = Environment.GetEnvironmentVariable("IZ_SHOT");
        private static readonly System.Collections.Generic.List<NativeWindow> hooks = new System.Collections.Generic.List<NativeWindow>();

        public static readonly float TestScale = Read("IZ_TEST_SCALE");
        /// <summary>
        /// Accepts only invariant-culture numbers from 1 to 3 inclusive: "1.5" gives 1.5, while
        /// "4", "1,5" or an unset variable give 1.
        /// </summary>
        private static float Read(string name)
        {
            float v;
            return float.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 1f && v <= 3f ? v : 1f;
        }
        public static bool On => !string.IsNullOrEmpty(File);
        public static string Os => Environment.GetEnvironmentVariable("IZ_SHOT_OS");

        public static bool Test => TestScale != 1f;

        /// <summary>
        /// IZ_UI_SCALE wins unless it reads as 1, in which case TestScale is used.
        /// </summary>
        public static float ReadScale() => Read("IZ_UI_SCALE") == 1f ? TestScale : Read("IZ_UI_SCALE");

        // 스냅샷 모드에서는 창을 설계 크기 × 배율로 맞춘 뒤 잠시 기다렸다가 캡처해 저장한다.
        public static void Attach(Form f, Size design)
        {
            if (!On)
            {
                if (Test) f.Scale(new SizeF(TestScale, TestScale));
                return;
            }

            var k = Ui.K(f);
            if (k != 1f) f.Scale(new SizeF(k, k));

            if (f.IsHandleCreated) Hook(f);
            else f.HandleCreated += (s, e) => Hook(f);
            f.Shown += async (s, e) => {
                var scale = Ui.K(f);
                var border = f.Size - f.ClientSize;
                f.StartPosition = FormStartPosition.Manual;
                // With a design size of 400x300, a scale of 1.5 and a border of 16x39, the window
                // is asked for 616x489 at the screen's top-left corner.
                var w = (int)(design.Width * scale) + border.Width;
                var h = (int)(design.Height * scale) + border.Height;
                SetWindowPos(f.Handle, IntPtr.Zero, 0, 0, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
                System.IO.File.WriteAllText(File + ".log.txt", $"k={scale} design={design} want={w}x{h} got={f.Size} client={f.ClientSize} track={SystemInformation.MaxWindowTrackSize}");

                double sec;
                // IZ_SHOT_DELAY gives the wait in seconds and defaults to 4; capture errors go to
                // a .err.txt file beside the output instead of escaping the handler.
                await Task.Delay(TimeSpan.FromSeconds(double.TryParse(Environment.GetEnvironmentVariable("IZ_SHOT_DELAY"), NumberStyles.Float, CultureInfo.InvariantCulture, out sec) ? sec : 4.0));
                try { Save(f); } catch (Exception ex) { System.IO.File.WriteAllText(File + ".err.txt", ex.ToString()); }
            };
        }

        private static void Hook(Form f)
        {
            var big = new BigWindow();
            big.AssignHandle(f.Handle);
            hooks.Add(big);
        }

        // 창이 화면보다 커질 수 있도록 최대 추적 크기를 늘린다.
        private class BigWindow : NativeWindow
        {
            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // Base processing fills the structure first, then the max track size is raised to
                // 6000 so SetWindowPos is not clamped to the size the log records as track.
                if (m.Msg == WM_GETMINMAXINFO)
                {
                    var mmi = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                    mmi.MaxTrackX = mmi.MaxTrackY = 6000;
                    Marshal.StructureToPtr(mmi, m.LParam, false);
                }
            }
        }

        /// <summary>
        /// Field order mirrors the Win32 MINMAXINFO layout of five points, so the marshalling
        /// depends on it staying unchanged.
        /// </summary>
        private struct MINMAXINFO
        {
            public int ResX, ResY, MaxSizeX, MaxSizeY, MaxPosX, MaxPosY;
            public int MinTrackX, MinTrackY, MaxTrackX, MaxTrackY;
        }

        private static void Save(Form f)
        {
            GetWindowRect(f.Handle, out RECT full);
            var outer = full;
            // The DWM frame excludes the invisible resize borders that GetWindowRect includes; if
            // the call fails, the crop covers the whole window.
            if (DwmGetWindowAttribute(f.Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frame, Marshal.SizeOf(typeof(RECT))) == 0)
                outer = frame;

            using (var shot = new Bitmap(full.R - full.L, full.B - full.T, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(shot))
                {
                    var hdc = g.GetHdc();
                    PrintWindow(f.Handle, hdc, PW_RENDERFULLCONTENT);
                    g.ReleaseHdc(hdc);
                }
                // Offsets are relative to the bitmap, so a window rect starting at x=-7 with its
                // visible frame at x=0 crops from x=7.
                var crop = new Rectangle(outer.L - full.L, outer.T - full.T, outer.R - outer.L, outer.B - outer.T);
                using (var png = shot.Clone(crop, PixelFormat.Format32bppArgb))
                    png.Save(File, ImageFormat.Png);
            }
        }

        private const int PW_RENDERFULLCONTENT = 2;
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        private struct RECT { public int L, T, R, B; }
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    }
}
