using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PdfPrint
{
    // 새 버전 점검: 서버의 version.json({"version":"1.0.6.0"})과 지금 버전을 비교한다
    static class UpdateCheck
    {
        const int TimeoutSec = 5;
        const string MarkFile = "update-check.txt";  // 마지막 점검 날짜

        static readonly Regex VersionRe = new Regex("\"version\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the server's version when it is newer than AppInfo.Version, else null. Any
        /// failure also gives null; the task never faults.
        /// </summary>
        public static Task<string> NewerVersionAsync()
        {
            // Task.Run keeps proxy lookup and DNS, which can block before the first await, off
            // the UI thread.
            return Task.Run(() => CheckAsync());
        }

        /// <summary>
        /// The same check at most once a day. The mark file holds the date of the last check;
        /// when it already says today, null is returned without asking the server.
        /// </summary>
        public static Task<string> DailyAsync()
        {
            return Task.Run(async () =>
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                try
                {
                    string mark = Path.Combine(AppInfo.DataDir, MarkFile);
                    if (File.Exists(mark) && File.ReadAllText(mark).Trim() == today) return null;
                    File.WriteAllText(mark, today);
                }
                catch { }  // 표시 파일을 못 쓰면 그냥 점검한다
                return await CheckAsync().ConfigureAwait(false);
            });
        }

        static async Task<string> CheckAsync()
        {
            try
            {
                // Only an unset variable gives the built-in address; set but empty means no check.
                string url = AppInfo.UpdateUrl;
                if (string.IsNullOrWhiteSpace(url)) return null;
                string v = await FetchAsync(url).ConfigureAwait(false);
                // 기본 주소가 안 되면 폴백 주소로 한 번 더
                if (v == null && url == AppInfo.VersionUrl)
                    v = await FetchAsync(AppInfo.VersionUrlFallback).ConfigureAwait(false);
                return v != null && IsNewer(v) ? v : null;
            }
            catch { return null; }
        }

        // 서버가 알려 주는 버전 문자열, 실패하면 null
        static async Task<string> FetchAsync(string url)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSec) })
                {
                    string json = await http.GetStringAsync(url).ConfigureAwait(false);
                    var m = VersionRe.Match(json);
                    // A version that does not parse counts as a failed address.
                    return m.Success && Version.TryParse(m.Groups[1].Value.Trim(), out _) ? m.Groups[1].Value.Trim() : null;
                }
            }
            catch { return null; }
        }

        // 예: 1.0.6.0 > 1.0.5.0, 1.0.5 < 1.0.5.0 (빠진 자리는 더 작다)
        static bool IsNewer(string v)
        {
            return Version.TryParse(v, out var server) && Version.TryParse(AppInfo.Version, out var mine)
                && server > mine;
        }
    }
}
