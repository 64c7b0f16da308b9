/*
 * Manages a per-user Start menu shortcut in the group folder, built and read through late-bound
 * calls on the WScript.Shell COM object. Lookups also accept links under the names in
 * AppInfo.OldNames. FixIfMoved deletes and rebuilds the link when its target, its presence or its
 * file-name casing differs from the current executable and name.
 */
using System;
using System.IO;
using System.Reflection;

namespace PdfToJpg
{
    // 시작 메뉴 "Iz Apps" 그룹에 바로가기를 넣는다. 바로가기는 WScript.Shell로 만든다.
    internal static class StartMenu
    {
        public const string Group = "Iz Apps";

        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Group); }
        }

        public static string LinkPath
        {
            get { return Path.Combine(Dir, AppInfo.Name + ".lnk"); }
        }

        /// <summary>
        /// CreateShortcut loads the link if it exists or starts a new one in memory; nothing is
        /// written until Save.
        /// </summary>
        private static object Shortcut(string path)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(t);
            return t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }

        private static void Set(object o, string name, object v)
        {
            o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new[] { v });
        }

        private static object Get(object o, string name)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
        }

        // 이름을 바꾼 예전 버전의 링크가 남아 있을 수 있으므로 예전 이름도 찾는다.
        private static string ExistingLink()
        {
            if (File.Exists(LinkPath)) return LinkPath;
            // The current name is checked first, then the old names in list order, so the first
            // match wins.
            foreach (var old in AppInfo.OldNames)
            {
                var legacy = Path.Combine(Dir, old + ".lnk");
                if (File.Exists(legacy)) return legacy;
            }
            return null;
        }

        public static string RegisteredExe()
        {
            try
            {
                var link = ExistingLink();
                if (link == null) return null;
                var target = Get(Shortcut(link), "TargetPath") as string;
                return string.IsNullOrEmpty(target) ? null : target;
            }
            catch { return null; }
        }

        public static bool IsRegistered
        {
            get { return ExistingLink() != null; }
        }

        public static void Register()
        {
            var exe = AppInfo.ExePath;
            var lnk = Shortcut(LinkPath);
            // The group folder must exist before Save writes the link; an existing link at the
            // same path is overwritten.
            Directory.CreateDirectory(Dir);
            Set(lnk, "TargetPath", exe);
            Set(lnk, "WorkingDirectory", Path.GetDirectoryName(exe));
            Set(lnk, "IconLocation", exe + ",0");
            Set(lnk, "Description", "PDF를 JPG로 바꾸기");
            lnk.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }

        public static void Unregister()
        {
            DeleteOld();
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            // The group folder is removed only when empty, so other shortcuts placed in it are
            // kept; failures here are ignored.
            try { if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir); }
            catch { }
        }

        // 예전 이름의 링크가 남아 있으면 지운다.
        private static void DeleteOld()
        {
            if (!Directory.Exists(Dir)) return;
            foreach (var file in Directory.GetFiles(Dir, "*.lnk"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // The name match is ordinal and case-sensitive, and a name equal to the current
                // one is skipped, so the live link is never deleted here.
                if (Array.IndexOf(AppInfo.OldNames, name) >= 0 && !string.Equals(name, AppInfo.Name, StringComparison.Ordinal))
                    File.Delete(file);
            }
        }

        public static void FixIfMoved()
        {
            try
            {
                if (!IsRegistered) return;
                // Any of three cases triggers a rebuild: the target differs from this exe, only an
                // old-named link exists, or the file on disk differs from LinkPath only in case.
                if (!string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(LinkPath) ||
                    !string.Equals(Path.GetFileName(ActualLinkName()), Path.GetFileName(LinkPath), StringComparison.Ordinal))
                {
                    DeleteOld();
                    if (File.Exists(LinkPath)) File.Delete(LinkPath);
                    Register();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the path as enumerated from disk, so "abc.lnk" on disk versus "Abc.lnk" in
        /// LinkPath shows up in the ordinal name comparison; with no match it returns LinkPath.
        /// </summary>
        private static string ActualLinkName()
        {
            foreach (var file in Directory.GetFiles(Dir, "*.lnk"))
                if (string.Equals(file, LinkPath, StringComparison.OrdinalIgnoreCase)) return file;
            return LinkPath;
        }
    }
}
