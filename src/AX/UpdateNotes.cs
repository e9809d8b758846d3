using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AX;

/// <summary>
/// 업데이트 안내 팝업의 판본 목록 도우미: 도구 이름 분리, 도구별 개수와 보기, 판 나누기, 배지.
/// </summary>
public static class UpdateNotes
{
    /// <summary>판본 목록은 4판씩 끊는다.</summary>
    public const int PerPage = 4;
    public const int NotesCap = 10;

    /// <summary>"AXC·AXD: 교정 목록…" — 도구 이름 목록과 본문. AX Tools는 AX로 접는다.</summary>
    public static (IReadOnlyList<string> Tools, string Text) Split(string line)
    {
        var m = Head.Match(line.Trim());
        if (!m.Success) return (Array.Empty<string>(), line.Trim());
        var tools = m.Groups[1].Value.Split('·').Select(t => t.Trim())
                     .Select(t => t == "AX Tools" ? "AX" : t).Distinct().ToArray();
        return (tools, m.Groups[2].Value.Trim());
    }

    /// <summary>도구별 개수표 — 0개인 도구도 비우지 않는다. "전체"는 모든 줄 수.</summary>
    public static IReadOnlyDictionary<string, int> Count(IEnumerable<ReleaseNotes.Section> sections)
    {
        var counts = Tools.ToDictionary(t => t, _ => 0);
        int total = 0;
        foreach (string line in sections.SelectMany(s => s.Lines))
        {
            total++;
            foreach (string t in Split(line).Tools.Where(counts.ContainsKey)) counts[t]++;
        }
        counts["전체"] = total;
        return counts;
    }

    /// <summary>도구별 보기 — 줄이 하나도 남지 않는 판본은 뺀다.</summary>
    public static IReadOnlyList<ReleaseNotes.Section> Filter(IEnumerable<ReleaseNotes.Section> sections, string tool)
    {
        return (from s in sections
                let section = tool == null ? s : new ReleaseNotes.Section(s.Version, [.. s.Lines.Where(l => Split(l).Tools.Contains(tool))])
                where section.Lines.Count > 0 select section).ToList();
    }

    /// <summary>판 수 — 빈 목록도 1판이다.</summary>
    public static int Pages(int sections) => Math.Max(1, (sections + PerPage - 1) / PerPage);

    /// <summary>
    /// 판본 배지 — 설치판 뒤로 쌓인 release-notes 항목 수. 대상이 없거나 아직 찾는 중이면 0.
    /// </summary>
    public static int Behind(UpdateStatus status) =>
        status.Stage is UpdateStage.Idle or UpdateStage.Checking || string.IsNullOrEmpty(status.Target) ? 0
            : Math.Max(1, ReleaseNotes.Parse(status.Notes, VersionOf(status.Current)).Count);

    /// <summary>버튼 뱃지 — 0은 표시하지 않는다. 1–9는 숫자 그대로, 그 위는 9+.</summary>
    public static string CountText(int behind) => behind < ExplorerLook.UpdateCountFrom ? null : behind <= ExplorerLook.UpdateCountMax ? behind.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{ExplorerLook.UpdateCountMax}+";

    /// <summary>
    /// 설치판 버전 문자열에서 접미사(-, +)를 떼고 (Major, Minor, Build)만 남긴다.
    /// </summary>
    internal static Version VersionOf(string text)
    {
        if (!Version.TryParse(text.Split('-', '+')[0], out var normalized)) return null;
        return new Version(normalized.Major, normalized.Minor, Math.Max(0, normalized.Build));
    }

    /// <summary>"5–8 / 9판" — 0판이면 "0판".</summary>
    public static string RangeText(int page, int sections)
    {
        if (sections == 0) return "0판";
        int first = page * PerPage + 1;
        return $"{first}–{Math.Min(sections, first + PerPage - 1)} / {sections}판";
    }

    /// <summary>도구별 보기의 순서 — AX를 제일 앞에.</summary>
    public static readonly string[] Tools = ["AX", "AXI", "AXE", "AXC", "AXD", "AXP"];

    static readonly Regex Head = new(@"^((?:AX Tools|AX[ICEDP]?)(?:\s*·\s*(?:AX Tools|AX[ICEDP]?))*)\s*:\s*(.+)$",
                                     RegexOptions.CultureInvariant);
}
