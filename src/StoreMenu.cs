using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PdfToJpg
{
    // 상점판의 우클릭 메뉴: PDF 우클릭에 AppInfo.Name 하위 메뉴를 두고 그 안에 "여기서"와 "하위 폴더".
    internal static class StoreMenu
    {
        private const string Key = @"Software\Classes\SystemFileAssociations\.pdf\shell\" + AppInfo.Name;

        public static bool IsOn
        {
            get { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k != null; }
        }

        public static void Set(bool on)
        {
            if (!on) { Registry.CurrentUser.DeleteSubKeyTree(Key, false); return; }
            var exe = AppInfo.ExePath;
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("MUIVerb", AppInfo.Name);
                k.SetValue("SubCommands", "");
                k.SetValue("Icon", "\"" + exe + "\",0");
                Verb(k, @"shell\1Here", AppInfo.MenuHere, "--rc-here", exe);
                Verb(k, @"shell\2Sub", AppInfo.MenuSub, "--rc-sub", exe);
            }
        }

        private static void Verb(RegistryKey parent, string key, string text, string arg, string exe)
        {
            using (var ck = parent.CreateSubKey(key))
            {
                ck.SetValue("MUIVerb", text);
                using (var cmd = ck.CreateSubKey("command"))
                    cmd.SetValue("", "\"" + exe + "\" " + arg + " \"%1\"");
            }
        }

        /// <summary>탐색기를 끄고 다시 켠다. 다시 떴으면 true, 못 했으면 false(던지지 않는다).</summary>
        public static async Task<bool> RestartExplorerAsync(IProgress<string> progress)
        {
            try
            {
                progress.Report("탐색기를 끄는 중입니다…");
                await Task.Run(delegate
                {
                    foreach (var p in Explorers())
                        using (p) { p.Kill(); p.WaitForExit(5000); }
                });
                progress.Report("탐색기를 다시 켜는 중입니다…");
                // 윈도우가 스스로 다시 띄우기도 하므로 잠시 기다린 뒤에도 없을 때만 띄운다
                await Task.Delay(1500);
                if (Explorers().Length == 0)
                    Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
                for (int i = 0; i < 20; i++)
                {
                    if (Explorers().Length > 0) return true;
                    await Task.Delay(250);
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        // 이 사용자(세션)의 탐색기만. 다른 사용자가 로그인해 있으면 그쪽 탐색기는 끄지 못하고 세지도 않는다
        private static Process[] Explorers()
        {
            int session = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName("explorer").Where(delegate(Process p) { return p.SessionId == session; }).ToArray();
        }
    }
}
