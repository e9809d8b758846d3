using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AX
{
    /// <summary>개발자에게 보내는 신고 하나 — 종류 · 제목 · 같은 문제를 가리는 지문 · 도구와 판 · PC 정보 · 본문 마디 · 남긴 말.</summary>
    public sealed class ProblemReport
    {
        public sealed record Section(string Name, string Text);

        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public string Tool { get; set; } = "";
        public string Version { get; set; } = "";
        public string Commit { get; set; }
        public DateTime Created { get; set; }
        public List<KeyValuePair<string, string>> Pc { get; set; } = new List<KeyValuePair<string, string>>();
        public List<Section> Sections { get; set; } = new List<Section>();
        public string Comment { get; set; }
        public string Contact { get; set; }

        /// <summary>새 신고 — 도구 · 판 · 커밋이 없으면 지금 도는 것. withPc 면 PC 정보를 붙인다. 본문은 개인 정보를 걷어 담는다.</summary>
        public static ProblemReport Create(string kind, string title, string fingerprint, IEnumerable<Section> sections,
            string tool, string version, string commit, bool withPc)
        {
            ProblemReport report = new ProblemReport
            {
                Kind = kind,
                Title = Scrub(title),
                Fingerprint = fingerprint,
                Tool = tool ?? CrashGuard.Tool,
                Version = version ?? BuildInfo.Version,
                Commit = commit ?? BuildInfo.Commit,
                Created = DateTime.UtcNow,
                Sections = sections.Select(s => new Section(s.Name, Scrub(s.Text))).ToList(),
            };
            if (withPc)
            {
                report.Pc.Add(new KeyValuePair<string, string>("os", RuntimeInformation.OSDescription));
                report.Pc.Add(new KeyValuePair<string, string>("arch", RuntimeInformation.OSArchitecture.ToString()));
                report.Pc.Add(new KeyValuePair<string, string>("dotnet", Environment.Version.ToString()));
                report.Pc.Add(new KeyValuePair<string, string>("cpu", Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)));
                report.Pc.Add(new KeyValuePair<string, string>("memory", $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576} MB"));
                report.Pc.Add(new KeyValuePair<string, string>("culture", CultureInfo.CurrentUICulture.Name));
            }
            return report;
        }

        /// <summary>개인 경로와 이름을 걷는다 — 사용자 폴더 · 사용자 이름 · PC 이름.</summary>
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (profile.Length > 3) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            text = Regex.Replace(text, @"(?i)\b([A-Z]:\\Users\\)[^\\/:*?""<>|\r\n]+", "$1<사용자>");
            text = Regex.Replace(text, @"(/home/|/Users/)[^/\s]+", "$1<사용자>");
            foreach ((string name, string mark) in new[] { (Environment.UserName, "<사용자>"), (Environment.MachineName, "<PC>") })
                if (name.Length >= 3) text = Regex.Replace(text, $@"(?i)(?<![\p{{L}}\p{{N}}]){Regex.Escape(name)}(?![\p{{L}}\p{{N}}])", mark);
            return text;
        }

        /// <summary>글의 끝 max 자까지 — 잘린 첫 줄은 버리고 줄의 처음부터 남긴다.</summary>
        public static string Tail(string text, int max)
        {
            if (text == null || text.Length <= max) return text ?? "";
            string end = text.Substring(text.Length - Math.Max(0, max));
            int line = end.IndexOf('\n');
            return line >= 0 && line + 1 < end.Length ? end.Substring(line + 1) : end;
        }
    }
}
