using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PdfToJpg
{
    /// <summary>
    /// version.json({"version": "1.2.0.0"})을 읽어 새 버전이 있는지 본다.
    /// </summary>
    static class UpdateCheck
    {
        /// <summary>지금보다 새 버전이면 그 번호, 아니면 null. 응답이 없거나 이상해도 조용히 null.</summary>
        public static async Task<string> NewerVersionAsync()
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    string json = await http.GetStringAsync(AppInfo.UpdateUrl);
                    var m = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    Version v;
                    if (m.Success && Version.TryParse(m.Groups[1].Value, out v) && v > new Version(AppInfo.Version))
                        return m.Groups[1].Value;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
