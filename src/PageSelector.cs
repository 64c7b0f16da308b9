using System.Collections.Generic;
using System.Linq;

namespace PdfToJpg
{
    /// <summary>
    /// 고른 쪽 번호(1부터)와 파일 이름에 붙일 쪽 번호.
    /// </summary>
    static class PageSelector
    {
        /// <summary>count쪽 문서에서 고른 쪽(차례대로). 없는 쪽은 건너뛰고 두 번 적은 쪽은 한 번만.</summary>
        public static List<int> Select(PageMode mode, string range, int count)
        {
            var pages = new SortedSet<int>();
            switch (mode)
            {
                case PageMode.First: if (count > 0) pages.Add(1); break;
                case PageMode.Odd: for (int p = 1; p <= count; p += 2) pages.Add(p); break;
                case PageMode.Even: for (int p = 2; p <= count; p += 2) pages.Add(p); break;
                case PageMode.Range:
                    var parts = new List<int[]>();
                    if (Parse(range, parts) == null)
                        foreach (int[] r in parts)
                            for (int p = r[0]; p <= r[1] && p <= count; p++) pages.Add(p);
                    break;
                default: for (int p = 1; p <= count; p++) pages.Add(p); break;
            }
            return pages.ToList();
        }

        /// <summary>바른 범위면 null, 아니면 보여 줄 문장</summary>
        public static string Validate(string range) => Parse(range, new List<int[]>());

        // "1-3, 5"를 [시작, 끝] 쌍으로 나눈다
        static string Parse(string range, List<int[]> parts)
        {
            if (string.IsNullOrWhiteSpace(range)) return "쪽 범위를 적어 주세요. (예: 1-3, 5)";
            foreach (string item in range.Split(','))
            {
                string[] ends = item.Split('-');
                int a, b;
                if (ends.Length > 2 || !Num(ends[0], out a) || !Num(ends[ends.Length - 1], out b))
                    return "쪽 범위는 숫자와 - , 로 적어 주세요. (예: 1-3, 5)";
                if (a < 1) return "쪽 번호는 1부터입니다.";
                if (b < a) return "범위의 끝이 시작보다 앞입니다: " + item.Trim();
                parts.Add(new[] { a, b });
            }
            return null;
        }

        static bool Num(string s, out int n)
        {
            s = s.Trim();
            n = 0;
            return s.Length > 0 && s.All(char.IsDigit) && int.TryParse(s, out n);
        }

        /// <summary>쪽수 자릿수에 맞춰 앞에 0을 채운다(12쪽이면 01)</summary>
        public static string Number(int page, int count)
        {
            return page.ToString().PadLeft(count.ToString().Length, '0');
        }
    }
}
