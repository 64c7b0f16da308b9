using System;
using System.IO;

namespace PdfToJpg
{
    // 라디오 버튼 순서와 같다(MainForm이 라디오 번호를 그대로 바꿔 쓴다)
    enum SaveMode { Same, Sub, Fixed }

    enum PageMode { All, First, Odd, Even, Range }

    /// <summary>
    /// 옵션과 창 위치. DataDir의 settings.txt에 "이름=값" 줄로 둔다.
    /// </summary>
    class Settings
    {
        public static readonly int[] DpiList = { 150, 200, 300, 500, 1000 };
        public static readonly int[] QualityList = { 50, 60, 70, 80, 90, 100 };

        public PageMode Pages = PageMode.All;
        public string Range = "";
        public int Dpi = 200;
        public int Quality = 90;
        public SaveMode SaveTo = SaveMode.Sub;
        public string FixedDir = "";
        public bool SubFirst;           // 하위 폴더: 첫 번째 PDF 폴더에 모으기
        public bool OpenFolder = true;
        public int WinX, WinY, WinW, WinH;
        public bool WinMax;

        static string FilePath => Path.Combine(AppInfo.DataDir, "settings.txt");

        public Settings Clone() => (Settings)MemberwiseClone();

        public void Save()
        {
            File.WriteAllLines(FilePath, new[]
            {
                "Pages=" + Pages, "Range=" + Range, "Dpi=" + Dpi, "Quality=" + Quality,
                "SaveTo=" + SaveTo, "FixedDir=" + FixedDir, "SubFirst=" + SubFirst, "OpenFolder=" + OpenFolder,
                "WinX=" + WinX, "WinY=" + WinY, "WinW=" + WinW, "WinH=" + WinH, "WinMax=" + WinMax,
            });
        }

        /// <summary>파일이 없거나 읽지 못하면 기본값. 목록에 없는 해상도·화질도 기본값으로 돌린다.</summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    string v = line.Substring(i + 1);
                    switch (line.Substring(0, i))
                    {
                        case "Pages": s.Pages = Parse(v, s.Pages); break;
                        case "Range": s.Range = v; break;
                        case "Dpi": int.TryParse(v, out s.Dpi); break;
                        case "Quality": int.TryParse(v, out s.Quality); break;
                        case "SaveTo": s.SaveTo = Parse(v, s.SaveTo); break;
                        case "FixedDir": s.FixedDir = v; break;
                        case "SubFirst": bool.TryParse(v, out s.SubFirst); break;
                        case "OpenFolder": s.OpenFolder = v != "False"; break;
                        case "WinX": int.TryParse(v, out s.WinX); break;
                        case "WinY": int.TryParse(v, out s.WinY); break;
                        case "WinW": int.TryParse(v, out s.WinW); break;
                        case "WinH": int.TryParse(v, out s.WinH); break;
                        case "WinMax": bool.TryParse(v, out s.WinMax); break;
                    }
                }
            }
            catch (Exception) { return new Settings(); }
            if (Array.IndexOf(DpiList, s.Dpi) < 0) s.Dpi = 200;
            if (Array.IndexOf(QualityList, s.Quality) < 0) s.Quality = 90;
            return s;
        }

        static T Parse<T>(string v, T fallback) where T : struct
        {
            T x;
            return Enum.TryParse(v, out x) && Enum.IsDefined(typeof(T), x) ? x : fallback;
        }
    }
}
