/*
 * Tests LayoutStore, which keeps named panel layouts for one tool in a folder. Names are trimmed
 * and listed in order, and missing names load as null. An exported file imports under its own
 * name, asking before it overwrites. Files from another tool, broken JSON, files without a layout
 * and bad names are refused.
 */
using System.IO;
using System.Text.Json.Nodes;

public class LayoutStoreTests
{
    static JsonObject Panels(int width) => new() { ["inspector"] = new JsonObject { ["width"] = width } };

    [Fact]
    public void SavesLoadsListsAndRemoves()
    {
        using var temp = new TempFolder();
        var store = new LayoutStore("axi", temp.Path);
        // Surrounding spaces are trimmed, so " Wide " is saved and listed as "Wide".
        store.Save(" Wide ", Panels(300));
        store.Save("Narrow", Panels(200));

        Assert.Equal(["Narrow", "Wide"], store.Names());
        Assert.Equal(300, (int)store.Load("Wide")!["inspector"]!["width"]!);
        Assert.Null(store.Load("Missing"));
        Assert.Equal(2, store.RemoveAll());
        Assert.Empty(store.Names());
    }

    [Fact]
    public void ExportedLayoutImportsUnderItsOwnNameAndAsksBeforeOverwriting()
    {
        using var temp = new TempFolder();
        var store = new LayoutStore("axi", temp.File("store"));
        var file = temp.File("shared.axlayout");
        store.Export(file, "Review", Panels(250));

        Assert.Equal("Review", store.Import(file));
        // Because the name already exists, the overwrite callback is asked; answering false
        // cancels the import and returns null.
        Assert.Null(store.Import(file, overwrite: _ => false));
        Assert.Equal("Review", store.Import(file, overwrite: _ => true));
        Assert.Equal(250, (int)store.Load("Review")!["inspector"]!["width"]!);
    }

    [Fact]
    public void RefusesOtherToolsBrokenFilesAndBadNames()
    {
        using var temp = new TempFolder();
        var other = temp.File("other.axlayout");
        new LayoutStore("axc", temp.File("c")).Export(other, "Theirs", Panels(1));
        var store = new LayoutStore("axi", temp.File("i"));

        // The file was exported by the "axc" store, so the "axi" store refuses it with a message
        // naming another tool.
        Assert.Contains("다른 도구", Assert.Throws<InvalidDataException>(() => store.Import(other)).Message);
        File.WriteAllText(temp.File("broken.axlayout"), "{");
        Assert.Throws<InvalidDataException>(() => store.Import(temp.File("broken.axlayout")));
        File.WriteAllText(temp.File("empty.axlayout"), """{"tool":"axi"}""");
        Assert.Throws<InvalidDataException>(() => store.Import(temp.File("empty.axlayout")));
        Assert.NotNull(LayoutStore.NameProblem("a/b"));
        Assert.NotNull(LayoutStore.NameProblem("ends."));
        // A name of 61 characters is over the allowed length.
        Assert.NotNull(LayoutStore.NameProblem(new string('x', 61)));
        Assert.Throws<ArgumentException>(() => store.Save(" ", Panels(1)));
    }
}
