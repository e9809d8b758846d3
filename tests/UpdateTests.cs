/*
 * Tests update logic against a fixed release-notes text. ReleaseNotes.Parse keeps the sections
 * newer than the installed version. UpdateNotes counts, filters and pages those sections by tool.
 * AppUpdate keeps a "later" choice for one version and stays idle when the program is not an
 * installed copy.
 */
using System.IO;

public class UpdateTests
{
    /// <summary>
    /// Headings may carry a v prefix and items may start with - or *; each item names its tools
    /// before the colon, separated by ·.
    /// </summary>
    const string Notes = """
        # 릴리스 노트

        ## 1.6.0
        - AXC·AXD: 녹화 중 내려받기가 멈추지 않습니다
        - AX Tools: 설정 창이 빨리 뜹니다

        ## v1.5.2
        * AXI: 찍기 창이 제자리에서 열립니다

        ## 1.5.1
        - AXP: 소리가 끊기지 않습니다
        - AXI·AXE: 보내기가 빠릅니다

        ## 1.5.0
        - AXI: 이미 설치된 판
        """;

    [Fact]
    public void NotesNewerThanTheInstalledVersionArePagedAndFilteredByTool()
    {
        // 1.5.0 is installed, so its own section is left out; with null all four sections are
        // kept.
        var sections = ReleaseNotes.Parse(Notes, new Version(1, 5, 0));
        Assert.Equal(["1.6.0", "1.5.2", "1.5.1"], sections.Select(s => s.Version.ToString(3)));
        Assert.Equal(["AXC·AXD: 녹화 중 내려받기가 멈추지 않습니다", "AX Tools: 설정 창이 빨리 뜹니다"], sections[0].Lines);
        Assert.Equal(4, ReleaseNotes.Parse(Notes, null).Count);

        // The total counts 5 lines; AXI appears in 1.5.2 and in AXI·AXE, the AX Tools line counts
        // under AX, and AXP appears once.
        var counts = UpdateNotes.Count(sections);
        Assert.Equal(5, counts["전체"]);
        Assert.Equal(2, counts["AXI"]);
        Assert.Equal(1, counts["AX"]);
        Assert.Equal(1, counts["AXP"]);

        // Filtering keeps only the sections with a matching line, and only those lines.
        var axi = UpdateNotes.Filter(sections, "AXI");
        Assert.Equal(["1.5.2", "1.5.1"], axi.Select(s => s.Version.ToString(3)));
        Assert.Equal(["AXI·AXE: 보내기가 빠릅니다"], axi[1].Lines);

        // Four versions fit a page: 9 make 3 pages and 0 still makes 1; RangeText takes a
        // zero-based page, so page 1 of 9 shows 5–8.
        Assert.Equal(1, UpdateNotes.Pages(0));
        Assert.Equal(3, UpdateNotes.Pages(9));
        Assert.Equal("5–8 / 9판", UpdateNotes.RangeText(1, 9));
        Assert.Equal("1–3 / 3판", UpdateNotes.RangeText(0, sections.Count));

        // Behind counts sections newer than the current version with its prerelease and build
        // parts dropped; it is 0 outside Ready, and 1 when there are no notes.
        var ready = new UpdateStatus(UpdateStage.Ready, "1.5.0-beta.2+abc", "1.6.0", 100, null, Notes);
        Assert.Equal(3, UpdateNotes.Behind(ready));
        Assert.Equal("3", UpdateNotes.CountText(UpdateNotes.Behind(ready)));
        Assert.Equal(0, UpdateNotes.Behind(ready with { Stage = UpdateStage.Checking }));
        Assert.Equal(1, UpdateNotes.Behind(ready with { Notes = null }));
    }

    [Fact]
    public void LaterHoldsOnlyTheVersionItWasChosenFor()
    {
        using var temp = new TempFolder();
        // LaterPath is static, so the original is kept and restored in the finally block.
        var saved = AppUpdate.LaterPath;
        AppUpdate.LaterPath = temp.File("update-later.txt");
        try
        {
            // Only the exact version passed to Later matches; a newer one or null does not.
            Assert.False(AppUpdate.LaterHolds("1.6.0"));
            AppUpdate.Later("1.6.0");
            Assert.True(AppUpdate.LaterHolds("1.6.0"));
            Assert.False(AppUpdate.LaterHolds("1.6.1"));
            Assert.False(AppUpdate.LaterHolds(null));
        }
        finally { AppUpdate.LaterPath = saved; }
    }

    [Fact]
    public void AProgramThatIsNotInstalledStaysIdle()
    {
        // Refresh leaves the stage Idle here because the program is not an installed copy.
        AppUpdate.Refresh();
        Assert.Equal(UpdateStage.Idle, AppUpdate.Status.Stage);

        // A feed beside the program is not enough: Velopack did not install this one.
        using var temp = new TempFolder();
        // The feed file is removed in the finally block; Current still reports BuildInfo.Version.
        var feed = Path.Combine(AppContext.BaseDirectory, "update-feed.txt");
        File.WriteAllText(feed, temp.Path);
        try
        {
            AppUpdate.Refresh();
            Assert.Equal(UpdateStage.Idle, AppUpdate.Status.Stage);
            Assert.Equal(BuildInfo.Version, AppUpdate.Status.Current);
        }
        finally { File.Delete(feed); }
    }
}
