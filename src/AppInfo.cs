/*
 * Gathers the app's shared constants and lookups in one static class: name and version text, web
 * addresses, context-menu labels, the embedded icon and logo, the per-user data folder and a color
 * palette. Nothing here keeps state between calls. Each property works its value out again on
 * every read, so each read of AppIcon or Logo gives the caller a new object.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PdfToJpg
{
    /// <summary>
    /// 앱 공용 상수.
    /// </summary>
    static class AppInfo
    {
        public const string Name = "Iz PDF to JPG";
        public const string Version = "1.1.0.0";
        /// <summary>
        /// Being a const, any code that tests it is settled at compile time.
        /// </summary>
        public const bool Store = false; // 홈페이지 배포(true=상점)

        public const string HomeUrl   = "https://talleto.example";
        public const string VersionUrl = "https://talleto.example/pdftojpg/version.json";
        public const string PageUrl    = "https://talleto.example/apps/pdftojpg/";
        public const string HowtoUrl   = "https://talleto.example/apps/pdftojpg/#howto";
        public const string QnaUrl     = "https://talleto.example/qna/?cat=pdftojpg";

        public const string MenuHere = "Iz JPG 변환 - 여기서";
        public const string MenuSub  = "Iz JPG 변환 - 하위 폴더";
        public static readonly string[] OldNames =
        {
            "I'z PDF to JPG", "I'z pdf To jpg",
        };

        public static string VersionText => "V" + Version;
        /// <summary>
        /// When the IZ_UPDATE_URL environment variable is set it replaces VersionUrl; a variable
        /// set to an empty string is still returned, since ?? only skips null.
        /// </summary>
        public static string UpdateUrl =>
            Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl;
        public static string ExePath => Assembly.GetExecutingAssembly().Location;

        public static Icon AppIcon
        {
            get
            {
                // Opens the embedded app.ico resource again on each read and closes the stream
                // when the getter returns.
                using (var st = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("PdfToJpg.app.ico"))
                    return new Icon(st);
            }
        }

        /// <summary>로고 PNG(내장 리소스)</summary>
        public static Image Logo
        {
            // Each read decodes the embedded PNG again and returns a separate Bitmap for the
            // caller to dispose.
            get
            {
                using (var st = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("PdfToJpg.logo.png"))
                using (var img = Image.FromStream(st))
                    return new Bitmap(img); // 스트림을 풀어도 쓸 수 있게 복사
            }
        }

        /// <summary>%LocalAppData%\TalleTo\pdftojpg</summary>
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleTo", "pdftojpg");
                // CreateDirectory does nothing for an existing folder, so every read makes sure
                // the folder exists before its path is handed out.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        // 웜톤 팔레트
        public static readonly Color Accent     = Color.FromArgb(196, 86, 18);  // #C45612
        /// <summary>
        /// A darker shade of Accent; Ok, Bad and Dim are a green, a red and a gray.
        /// </summary>
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Ok         = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad        = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim        = Color.FromArgb(120, 120, 120);
    }
}
