using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AX
{
    /// <summary>보내지 못한 신고 · 다시 묻지 않을 신고 · 자동 보내기의 선택을 Folder 에 두고, 신고를 받는 곳으로 보낸다.
    /// 받는 곳의 주소는 프로그램 옆 report-url.txt 에 적는다.</summary>
    public static class ProblemReports
    {
        private const string PendingPattern = "*.report.json";
        private static readonly object Gate = new object();
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static string Folder { get; set; } = Path.Combine(SettingsFolder.Default, "reports");

        /// <summary>신고를 받는 곳 — 없으면 보낼 수 없다(보내지 못한 신고로 남는다).</summary>
        public static Uri? Endpoint { get; set; } = ReadEndpoint();

        private static string HandledPath => Path.Combine(Folder, "handled.txt");

        private static string AutoSendPath => Path.Combine(Folder, "auto-send.txt");

        /// <summary>묻지 않고 보내기 — 한 번 고르면 다음 실행에도 남는다.</summary>
        public static bool AutoSend
        {
            get
            {
                // A missing file, an unreadable file or text that is not a bool all mean off.
                try { return File.Exists(AutoSendPath) && bool.TryParse(File.ReadAllText(AutoSendPath).Trim(), out bool on) && on; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
            }
            set
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(AutoSendPath, value.ToString());
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashGuard.Log("report-auto-send", e); }
            }
        }

        private static Uri? ReadEndpoint()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "report-url.txt");
                // A relative or malformed address gives null, and SendAsync then throws.
                return File.Exists(path) && Uri.TryCreate(File.ReadAllText(path).Trim(), UriKind.Absolute, out Uri uri) ? uri : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>보내지 못하고 남은 신고, 오래된 것부터. 읽지 못하는 파일은 버린다.</summary>
        public static List<(string Path, ProblemReport Report)> Pending()
        {
            List<(string, ProblemReport)> found = new List<(string, ProblemReport)>();
            if (!Directory.Exists(Folder)) return found;
            // The names start with a fixed-width timestamp, so ordinal order is also time order.
            foreach (string path in Directory.GetFiles(Folder, PendingPattern).Order(StringComparer.Ordinal))
            {
                try
                {
                    // A file that holds JSON null or malformed JSON is deleted. An I/O or access
                    // error only logs, and the file is kept for the next call.
                    ProblemReport report = JsonSerializer.Deserialize<ProblemReport>(File.ReadAllText(path));
                    if (report != null) found.Add((path, report));
                    else Discard(path);
                }
                catch (JsonException) { Discard(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashGuard.Log("report-pending", e); }
            }
            return found;
        }

        /// <summary>다음에 보낼 신고로 남긴다.</summary>
        public static void SavePending(ProblemReport report)
        {
            Directory.CreateDirectory(Folder);
            // The name starts with a fixed-width UTC timestamp, so the ordinal sort in Pending
            // returns reports oldest first. Eight GUID hex digits keep two reports saved in the
            // same millisecond apart.
            string name = $"{DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture)}-{Guid.NewGuid().ToString("N").Substring(0, 8)}.report.json";
            string path = Path.Combine(Folder, name);
            // The report is written under a .tmp name and then moved into place, so Pending never
            // reads a half-written report. The .tmp name does not end in ".report.json".
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(report));
            File.Move(path + ".tmp", path, true);
        }

        public static void Discard(string path)
        {
            try { File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashGuard.Log("report-discard", e); }
        }

        /// <summary>
        /// The tool is lowercased so that tool names differing only in case match. A null tool
        /// counts as empty.
        /// </summary>
        private static string HandledKey(ProblemReport report) => (report.Tool ?? "").ToLowerInvariant() + "|" + report.Fingerprint;

        /// <summary>이 신고(도구와 지문이 같은 것)는 다시 묻지 않는다.</summary>
        public static void MarkHandled(ProblemReport report)
        {
            lock (Gate)
            {
                // The check and the append share the lock so that two callers cannot write the
                // same key twice.
                if (IsHandled(report)) return;
                Directory.CreateDirectory(Folder);
                // A newline inside the key would split it across lines, so it becomes a space.
                // IsHandled must apply the same replacement or the key never matches.
                File.AppendAllText(HandledPath, HandledKey(report).Replace('\n', ' ') + "\n");
            }
        }

        public static bool IsHandled(ProblemReport report)
        {
            // A missing or unreadable list counts as not handled, so the user is asked again.
            try { return File.Exists(HandledPath) && File.ReadLines(HandledPath).Contains(HandledKey(report).Replace('\n', ' ')); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>신고를 보내고 받은 번호를 돌려준다. 받는 쪽이 거절하면 ReportRejectedException — 4xx 는 다시 보내도 받지 않는다.</summary>
        public static async Task<string> SendAsync(ProblemReport report)
        {
            Uri endpoint = Endpoint ?? throw new IOException("신고를 받는 곳이 정해지지 않았습니다(report-url.txt)");
            using StringContent body = new StringContent(JsonSerializer.Serialize(report), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.PostAsync(endpoint, body).ConfigureAwait(false);
            // The body is read before the status check because a rejection carries its "error"
            // field.
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            int status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                string id = Field(text, "id");
                return id ?? throw new IOException("받는 쪽이 신고 번호를 주지 않았습니다");
            }
            // 408 (timeout) and 429 (too many requests) may succeed later, as may 5xx, so only the
            // other 4xx codes are permanent.
            bool permanent = status is >= 400 and < 500 and not 408 and not 429;
            throw new ReportRejectedException(status, Field(text, "error"), permanent);
        }

        private static string Field(string json, string name)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                // A root that is not an object, or a missing field, gives null. ToString gives the
                // raw text of a number, e.g. 42 becomes "42".
                return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out JsonElement value)
                    ? value.ToString()
                    : null;
            }
            catch (JsonException) { return null; }
        }
    }
}
