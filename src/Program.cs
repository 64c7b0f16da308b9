/*
 * Starts the app either as a windowless converter launched from the right-click menu or as the
 * main window. With a menu flag, paths go through a single-instance queue: the first process
 * converts its own paths and any that later processes send it, one at a time, using the saved
 * resolution and quality but all pages. It then opens the output folders and lists any failures.
 * Without a flag, it calls ShellMenu.FixIfMoved and StartMenu.FixIfMoved, then shows MainForm with
 * any passed files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PdfToJpg
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var settings = Settings.Load();
            // Arguments starting with "--" are flags, and everything else is treated as a file
            // path.
            var files = args.Where(delegate(string a) { return !a.StartsWith("--"); }).ToList();
            // 우클릭 메뉴로 뜬 경우: 창 없이 바꾸고 끝낸다
            if (args.Contains("--rc-here") || args.Contains("--rc-sub"))
            {
                ConvertFromMenu(args.Contains("--rc-sub"), files, settings);
                return;
            }
            ShellMenu.FixIfMoved();
            StartMenu.FixIfMoved();
            Application.Run(new MainForm(settings, files));
        }

        /// <summary>
        /// 먼저 뜬 프로세스가 자기 경로와 나중에 넘어온 경로를 차례로 바꾼다. 나머지는 경로를 넘기고 끝낸다.
        /// 해상도·화질은 창에서 마지막으로 고른 값, 쪽은 전체. 설정 파일은 건드리지 않는다.
        /// </summary>
        static void ConvertFromMenu(bool sub, List<string> paths, Settings saved)
        {
            var queue = new BlockingCollection<string>();
            // The primary process registers queue.Add as its listener, so paths sent by later
            // processes land in the same queue it drains below.
            if (SingleInstance.TryBecomePrimary()) SingleInstance.Listen(queue.Add);
            else
            {
                // 넘기지 못한 경로는 직접 바꾼다
                paths = paths.Where(delegate(string p) { return !SingleInstance.SendToPrimary(Path.GetFullPath(p)); }).ToList();
                if (paths.Count == 0) return;
            }
            foreach (string p in paths) queue.Add(p);

            // Works on a clone, so the save-mode and all-pages overrides never reach the saved
            // settings.
            var s = saved.Clone();
            s.SaveTo = sub ? SaveMode.Sub : SaveMode.Same;
            s.Pages = PageMode.All;
            Settings batch = null;
            var dirs = new List<string>();
            var fails = new List<string>();
            string pdf;
            // 마지막 파일 뒤에도 늦게 오는 경로를 잠시 기다린다
            while (queue.TryTake(out pdf, 1500))
            {
                // The batch settings are built once from the first file and reused for every later
                // file.
                if (batch == null) batch = Converter.ForBatch(s, pdf);
                // Blocks on the async conversion, with no progress callback and no cancellation.
                ConvertResult r = Converter.ConvertAsync(pdf, batch, null, CancellationToken.None).GetAwaiter().GetResult();
                if (!r.Ok) fails.Add(Path.GetFileName(pdf) + ": " + r.Error);
                else if (!dirs.Contains(r.OutDir, StringComparer.OrdinalIgnoreCase)) dirs.Add(r.OutDir);
            }
            if (s.OpenFolder && dirs.Count > 0) Ui.OpenFolders(dirs);
            if (fails.Count > 0)
                MessageBox.Show("변환하지 못한 파일이 있습니다.\n" + string.Join("\n", fails), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
