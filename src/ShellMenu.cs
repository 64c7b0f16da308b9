/*
 * Adds two per-user right-click verbs for PDF files under HKCU, each launching the running
 * executable with its own flag and the clicked file. The registered path is recovered by parsing
 * the quoted executable out of each verb's command string. FixIfMoved compares that path and the
 * menu texts with the current ones, and rewrites both verbs when anything differs or the legacy
 * key still exists.
 */
using Microsoft.Win32;

namespace PdfToJpg
{
    // 우클릭 메뉴는 서브키 두 개로 나뉜다. "여기서"와 "하위 폴더".
    // 내부 키 "WelsaLio"는 예전 메뉴가 쓰던 것이라 등록할 때 지운다.
    internal static class ShellMenu
    {
        private const string Root = @"Software\Classes\SystemFileAssociations\.pdf\shell\";
        private const string Legacy = Root + @"WelsaLio";
        private const string KeyHere = Root + @"WelsaLio1Here";
        private const string KeySub = Root + @"WelsaLio2Sub";

        /// <summary>
        /// Takes the executable from a command such as "\"C:\a\x.exe\" --rc-here \"%1\"" as
        /// C:\a\x.exe; an unquoted value, an empty quoted path or any registry error gives null.
        /// </summary>
        private static string ExeOf(string key)
        {
            try
            {
                using (var ck = Registry.CurrentUser.OpenSubKey(key + @"\command"))
                {
                    var val = ck?.GetValue("") as string;
                    if (string.IsNullOrEmpty(val) || !val.StartsWith("\"")) return null;
                    var end = val.IndexOf('"', 1);
                    return end > 1 ? val.Substring(1, end - 1) : null;
                }
            }
            catch { return null; }
        }

        // 두 키 어디서든 찾는다. 하나만이라도 남아 있으면 "설치돼 있다"고 본다.
        public static string RegisteredExe() => ExeOf(KeyHere) ?? ExeOf(KeySub) ?? ExeOf(Legacy);
        public static bool IsRegistered => RegisteredExe() != null;

        private static string TextOf(string key)
        {
            try
            {
                using (var ck = Registry.CurrentUser.OpenSubKey(key))
                    return ck?.GetValue("MUIVerb") as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only when both verbs point at this exe (compared case-insensitively), carry the
        /// exact current menu texts, and no legacy key remains.
        /// </summary>
        private static bool IsCurrent =>
            string.Equals(ExeOf(KeyHere), AppInfo.ExePath, System.StringComparison.OrdinalIgnoreCase) &&
            string.Equals(ExeOf(KeySub), AppInfo.ExePath, System.StringComparison.OrdinalIgnoreCase) &&
            TextOf(KeyHere) == AppInfo.MenuHere &&
            TextOf(KeySub) == AppInfo.MenuSub &&
            ExeOf(Legacy) == null;

        private static void Verb(string key, string text, string arg, string exe)
        {
            using (var ck = Registry.CurrentUser.CreateSubKey(key))
            {
                ck.SetValue("", text);
                ck.SetValue("MUIVerb", text);
                ck.SetValue("Icon", "\"" + exe + "\",0");
                // Keeps the verb on the menu when several PDFs are selected at once.
                ck.SetValue("MultiSelectModel", "Player");
                using (var cmd = ck.CreateSubKey("command"))
                    cmd.SetValue("", "\"" + exe + "\" " + arg + " \"%1\"");
            }
        }

        public static void Register()
        {
            var exe = AppInfo.ExePath;
            // Passing false makes a missing legacy key a no-op, and CreateSubKey in Verb reopens
            // existing keys, so Register can run again to overwrite the verbs.
            Registry.CurrentUser.DeleteSubKeyTree(Legacy, false);
            Verb(KeyHere, AppInfo.MenuHere, "--rc-here", exe);
            Verb(KeySub, AppInfo.MenuSub, "--rc-sub", exe);
        }

        public static void Unregister()
        {
            foreach (var k in new[] { KeyHere, KeySub, Legacy })
                Registry.CurrentUser.DeleteSubKeyTree(k, false);
        }

        public static void FixIfMoved()
        {
            try { if (IsRegistered && !IsCurrent) Register(); } catch { }
        }
    }
}
