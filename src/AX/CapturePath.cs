using System.Globalization;
using System.IO;

namespace AX;

/// <summary>찍은 그림이 놓이는 곳 — 캡처 폴더 아래 연\월\일 폴더에 「접두어-날짜-시각.png」. 탐색기의 「마지막 폴더만」도 이 모양을 읽는다.</summary>
public static class CapturePath
{
    /// <summary>그 시각에 찍은 그림의 경로 — 같은 이름이 있으면 -2, -3 … 을 붙인다.</summary>
    public static string For(string root, string prefix, DateTime at)
    {
        // Month and day are zero-padded, so these folders also sort correctly in Latest.
        var folder = Path.Combine(root, at.ToString("yyyy", CultureInfo.InvariantCulture), at.ToString("MM", CultureInfo.InvariantCulture), at.ToString("dd", CultureInfo.InvariantCulture));
        // Example: prefix "cap" taken at 14:05:09 gives a stem ending in "-140509"; a second shot
        // in the same second becomes "…-140509-2.png".
        var stem = $"{prefix}-{at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";
        var path = Path.Combine(folder, stem + ".png");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem}-{n}.png");
        return path;
    }

    /// <summary>가장 최근의 연 → 달 → 일 폴더, 위에서부터. 숫자 이름의 폴더만 센다.</summary>
    public static IReadOnlyList<string> Latest(string root)
    {
        var chain = new List<string>();
        var here = root;
        try
        {
            // Stops after year, month and day, or earlier when a level has no numeric folder. The
            // chain can therefore hold 0 to 3 entries.
            for (var depth = 0; depth < 3 && Directory.Exists(here); depth++)
            {
                // Sorting by length first makes "10" rank above "9". LastOrDefault then takes the
                // largest number.
                var newest = Directory.GetDirectories(here)
                    .Where(d => Path.GetFileName(d) is { Length: > 0 } name && name.All(char.IsAsciiDigit))
                    .OrderBy(d => Path.GetFileName(d).Length).ThenBy(d => Path.GetFileName(d), StringComparer.Ordinal)
                    .LastOrDefault();
                if (newest is null) break;
                chain.Add(newest);
                here = newest;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("explorer-latest", ex); }
        return chain;
    }
}
