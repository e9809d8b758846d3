using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AX
{
    /// <summary>Windows 응용 프로그램 이벤트 로그에 남은, 그 프로세스의 죽음 기록(Application Error · .NET Runtime · Windows Error Reporting).</summary>
    public static class CrashEvents
    {
        public sealed class Found
        {
            public Found(int id, DateTime time, string text, string summary, string key)
            {
                Id = id;
                Time = time;
                Text = text;
                Summary = summary;
                Key = key;
            }

            public int Id { get; }
            public DateTime Time { get; }
            public string Text { get; }
            public string Summary { get; }
            public string Key { get; }
        }

        private static readonly string[] Providers = { "Application Error", ".NET Runtime", "Windows Error Reporting" };

        /// <summary>켜진 뒤에 적힌 기록 가운데 그 실행 파일과 pid 를 말하는 것. Windows 가 아니면 없다.</summary>
        public static List<Found> Find(string exe, int pid, DateTime started)
        {
            List<Found> found = new List<Found>();
            if (!OperatingSystem.IsWindows()) return found;
            // TimeCreated/@SystemTime is compared as UTC text with milliseconds.
            string since = started.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            string providers = string.Join(" or ", Providers.Select(p => $"@Name='{p}'"));
            EventLogQuery query = new EventLogQuery("Application", PathType.LogName,
                $"*[System[Provider[{providers}] and TimeCreated[@SystemTime>='{since}']]]");
            string name = Path.GetFileName(exe);
            // The pid must appear as decimal or 0x hex and not inside a longer digit run. With pid
            // 1234, "1234" and "0x4d2" match, but "12345" does not.
            Regex pids = new Regex($"(?<![0-9a-f])(?:{pid.ToString(CultureInfo.InvariantCulture)}|0x{pid.ToString("x", CultureInfo.InvariantCulture)})(?![0-9a-f])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            try
            {
                using EventLogReader reader = new EventLogReader(query);
                // Reading stops after 5 matches.
                for (EventRecord record = reader.ReadEvent(); record != null && found.Count < 5; record = reader.ReadEvent())
                {
                    using (record)
                    {
                        // When no formatted message is available, the raw property values are
                        // joined instead.
                        string text = record.FormatDescription() ?? string.Join("\n", record.Properties.Select(p => p.Value?.ToString()));
                        // Both the file name and the pid must appear in the text.
                        if (text.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0 || !pids.IsMatch(text)) continue;
                        string summary = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? record.ProviderName;
                        // Property 3 goes into the key, so records from the same provider, event
                        // id and module share a key.
                        string module = record.Properties.Count > 3 ? record.Properties[3].Value?.ToString() : null;
                        // A record with no timestamp takes the process start time.
                        found.Add(new Found(record.Id, record.TimeCreated?.ToUniversalTime() ?? started, text, summary,
                            $"{record.ProviderName}|{record.Id}|{module}"));
                    }
                }
            }
            catch (EventLogException e) { CrashGuard.Log("crash-events", e); }
            catch (UnauthorizedAccessException e) { CrashGuard.Log("crash-events", e); }
            return found;
        }
    }
}
