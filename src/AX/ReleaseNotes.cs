using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AX;

/// <summary>
/// 릴리스 노트 — "## 1.4.0" 머리 아래 "- AXC·AXD: 고친 것" 줄. 설치판보다 새 판본만, 새 것부터.
/// </summary>
public static class ReleaseNotes
{
    public sealed record Section(Version Version, IReadOnlyList<string> Lines);

    /// <summary>
    /// Accepts any number of leading hashes, an optional "v" and two or three numeric parts, so "##
    /// v1.4" and "### 1.4.2 (beta)" both count as headings.
    /// </summary>
    static readonly Regex Heading = new(@"^#+\s*v?(\d+\.\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
    static readonly Regex Item = new(@"^\s*[-*+]\s+(.+)$", RegexOptions.CultureInvariant);

    /// <summary>installed 가 없으면 모든 판본.</summary>
    public static IReadOnlyList<Section> Parse(string? notes, Version? installed)
    {
        var sections = new List<Section>();
        Version? version = null;
        var lines = new List<string>();
        void Close()
        {
            // A heading with no item lines under it is dropped, and so is any version not newer
            // than the installed one.
            if (version != null && lines.Count > 0 && (installed == null || version > installed))
                sections.Add(new Section(version, lines.ToArray()));
            lines = [];
        }
        foreach (var line in (notes ?? "").Split('\n'))
        {
            var head = Heading.Match(line.Trim());
            if (head.Success)
            {
                Close();
                var parsed = Version.Parse(head.Groups[1].Value);
                // A two-part version has Build -1, and 1.4 would compare below 1.4.0; raising it
                // to 0 makes "## 1.4" equal to 1.4.0.
                version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
                continue;
            }
            // Item lines before the first heading are ignored. Splitting on '\n' alone is enough
            // because the trailing '\r' is trimmed away.
            if (version != null && Item.Match(line) is { Success: true } item) lines.Add(item.Groups[1].Value.Trim());
        }
        Close();
        return sections.OrderByDescending(s => s.Version).ToList();
    }
}
