/// <summary>
/// Tests ColorHistory. Use normalises a colour to #RRGGBB, moves it to the front and keeps
/// Palette.QuickCount entries, dropping the oldest. Reusing the colour already in front raises no
/// Changed event. Load drops repeats, fills up from Palette.Seed, and falls back to the seed for
/// null.
/// </summary>
public class ColorHistoryTests
{
    [Fact]
    public void UseMovesToFrontAndDropsTheOldest()
    {
        var history = new ColorHistory();
        var changes = 0;
        history.Changed += (_, _) => changes++;

        history.Use("#abc");
        Assert.Equal("#AABBCC", history.Colors[0]);
        Assert.Equal(Palette.QuickCount, history.Colors.Count);
        Assert.DoesNotContain(Palette.Seed[^1], history.Colors);

        history.Use(Palette.Seed[2]);
        Assert.Equal([Palette.Seed[2], "#AABBCC", Palette.Seed[0], Palette.Seed[1], Palette.Seed[3]], history.Colors);
        history.Use(Palette.Seed[2]);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void LoadDropsRepeatsAndTopsUpFromTheSeed()
    {
        var history = new ColorHistory();
        history.Load(["#112233", "112233", "not a colour", "#FF000080"]);
        Assert.Equal(["#112233", "#FFFFFF", "#000080", Palette.Seed[0], Palette.Seed[1]], history.Colors);

        history.Load(null);
        Assert.Equal(Palette.Seed, history.Colors);
    }
}
