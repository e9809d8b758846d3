/*
 * Checks CapturePath's naming and search. A capture goes into a year/month/day folder under the
 * root and is named prefix-yyyyMMdd-HHmmss.png. When that name is already taken, a counter is
 * added. Latest walks the root down to its newest numeric year, month and day folders.
 */
using System.IO;

public class CapturePathTests
{
    [Fact]
    public void CaptureGoesToItsDayFolderNamedWithThePrefixAndTimeAndNeverOverwrites()
    {
        using var temp = new TempFolder();
        var at = new DateTime(2026, 3, 7, 9, 5, 4);
        var first = CapturePath.For(temp.Path, "AX", at);
        Assert.Equal(Path.Combine(temp.Path, "2026", "03", "07", "AX-20260307-090504.png"), first);

        // Creating the folder and an empty file takes the first name, so the next call must add
        // "-2", and "-3" once that file exists too.
        Directory.CreateDirectory(Path.GetDirectoryName(first)!);
        File.WriteAllText(first, "");
        var second = CapturePath.For(temp.Path, "AX", at);
        Assert.EndsWith("AX-20260307-090504-2.png", second);
        File.WriteAllText(second, "");
        Assert.EndsWith("AX-20260307-090504-3.png", CapturePath.For(temp.Path, "AX", at));
    }

    [Fact]
    public void LatestFollowsTheNewestYearMonthAndDayAndSkipsOtherFolders()
    {
        using var temp = new TempFolder();
        foreach (var folder in new[] { "2025/12/31", "2026/02/28", "2026/11/09", "2026/11/10", "2026/9/30", "zzz/01/01", "2026/11/notes" })
            Directory.CreateDirectory(Path.Combine(temp.Path, folder));

        // "zzz" and "notes" are not numbers and are skipped, and month 11 beats month 9, so the
        // path ends at the newest day.
        Assert.Equal([Path.Combine(temp.Path, "2026"), Path.Combine(temp.Path, "2026", "11"), Path.Combine(temp.Path, "2026", "11", "10")],
            CapturePath.Latest(temp.Path));
        Assert.Empty(CapturePath.Latest(temp.File("missing")));
    }
}
