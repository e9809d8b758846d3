/*
 * Exercises the shared settings store through the JSON file it saves. Each test builds
 * CommonSettings over a fresh temporary folder and calls setters. It then reads the file back with
 * Saved and SavedShortcuts, or opens a second CommonSettings on the same folder to see what
 * survives a reload. The last tests check EncodingProfile's bitrate and audio label, the settings
 * window's offered choices, and what StorageMove reports for full, partial and failed moves.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml.Linq;

/// <summary>
/// Sharing an xUnit collection stops these tests from running in parallel with other tests in the
/// same collection, so the ThumbStore reset in the finally block cannot race with them.
/// </summary>
[Collection("thumb store")]
public class SettingsTests
{
    /// <summary>
    /// Reads the whole settings file as a flat string map; it throws if nothing has been saved yet,
    /// so each test calls it only after a setter has written the file.
    /// </summary>
    static Dictionary<string, string> Saved(TempFolder temp) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(temp.File(CommonSettings.FileName)))!;

    /// <summary>
    /// The shortcuts value is itself serialized JSON text, so it is parsed a second time; it holds
    /// only the entries that were stored, not the defaults.
    /// </summary>
    static Dictionary<string, string> SavedShortcuts(TempFolder temp) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(Saved(temp)["shortcuts"])!;

    [Fact]
    public void ShortcutsThatCannotBeParsedOrGlobalAreRefusedAndDefaultsAreNotStored()
    {
        using var temp = new TempFolder();
        var settings = new CommonSettings(temp.Path);

        // Ctrl+Nothing names no key, so parsing fails and the whole call throws.
        Assert.Throws<ArgumentException>(() => settings.SetShortcuts(new Dictionary<string, string> { ["session.shot"] = "Ctrl+Nothing" }));
        // A bare letter parses but cannot be global, and shot.capture is refused with it; the
        // message mentions global shortcuts.
        var global = Assert.Throws<ArgumentException>(() => settings.SetShortcuts(new Dictionary<string, string> { ["shot.capture"] = "Q" }));
        Assert.Contains("전역 단축키", global.Message);

        // The lowercase chord is stored in canonical case and modifier order, the unknown id
        // no.such is discarded, and PrtSc for shot.capture is not written because it matches the
        // default read back afterwards.
        settings.SetShortcuts(new Dictionary<string, string> { ["shot.capture"] = "PrtSc", ["session.shot"] = "alt+shift+1", ["no.such"] = "F9" });
        Assert.Equal(new Dictionary<string, string> { ["session.shot"] = "Alt+Shift+1" }, SavedShortcuts(temp));
        // Fresh instances prove the override survives a reload from disk, while shot.capture falls
        // back to PrtSc.
        Assert.Equal("Alt+Shift+1", new CommonSettings(temp.Path).ShortcutFor("session.shot"));
        Assert.Equal("PrtSc", new CommonSettings(temp.Path).ShortcutFor("shot.capture"));
    }

    [Fact]
    public void ReadDropsClashesAndOldSchemaCaptureEntriesButKeepsOtherToolsKeys()
    {
        using var temp = new TempFolder();
        // A schema 1 file in which both capture ids hold old values, session.edit holds Ctrl+1,
        // and record.toggle is an id with no definition in this program.
        var shortcuts = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["shot.capture"] = "F8",
            ["session.capture"] = "PrtSc",
            ["session.edit"] = "Ctrl+1",
            ["record.toggle"] = "Alt+F9",
        });
        File.WriteAllText(temp.File(CommonSettings.FileName), JsonSerializer.Serialize(new Dictionary<string, string> { ["schema"] = "1", ["shortcuts"] = shortcuts }));

        var settings = new CommonSettings(temp.Path);
        // Under schema 1 both capture entries are ignored and the Ctrl+1 clash is dropped, so
        // every lookup returns its default.
        Assert.Equal("PrtSc", settings.ShortcutFor("shot.capture"));
        Assert.Equal("Ctrl+2", settings.ShortcutFor("session.capture"));
        Assert.Equal("Ctrl+3", settings.ShortcutFor("session.edit"));
        // Shortcuts lists nothing, not even record.toggle, yet that key is written back on the
        // next save.
        Assert.Empty(settings.Shortcuts);

        // The prefix change only triggers a save; the rewritten file keeps record.toggle alone
        // among the shortcuts and records schema 2.
        settings.SetFilePrefix("Clip");
        Assert.Equal(new Dictionary<string, string> { ["record.toggle"] = "Alt+F9" }, SavedShortcuts(temp));
        Assert.Equal("2", Saved(temp)["schema"]);

        // With schema 2 the same shot.capture entry is honored, so dropping it depends on the
        // stored schema and not on the key.
        File.WriteAllText(temp.File(CommonSettings.FileName), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["schema"] = "2",
            ["shortcuts"] = JsonSerializer.Serialize(new Dictionary<string, string> { ["shot.capture"] = "F8" }),
        }));
        Assert.Equal("F8", new CommonSettings(temp.Path).ShortcutFor("shot.capture"));
    }

    [Fact]
    public void ThumbnailLimitIsClampedAndCaptureCopyMustLieInsideTheCaptureFolder()
    {
        using var temp = new TempFolder();
        var settings = new CommonSettings(temp.Path);
        // The finally block calls ThumbStore.Configure(null, 2) so tests in the same collection do
        // not inherit this test's limits.
        try
        {
            // The limit is clamped: 500 becomes 20, NaN becomes 2, and 0.1 rises to 0.5, which a
            // reload shows is also what was saved.
            settings.SetThumbLimitGb(500);
            Assert.Equal(20, settings.ThumbLimitGb);
            settings.SetThumbLimitGb(double.NaN);
            Assert.Equal(2, settings.ThumbLimitGb);
            settings.SetThumbLimitGb(0.1);
            Assert.Equal(0.5, new CommonSettings(temp.Path).ThumbLimitGb);

            // Expected paths come from the created folders' FullName because the assertions
            // compare strings exactly.
            var shots = Directory.CreateDirectory(temp.File("shots")).FullName;
            var inside = Directory.CreateDirectory(temp.File("shots/today")).FullName;
            var outside = Directory.CreateDirectory(temp.File("elsewhere")).FullName;
            // The capture folder must be the shot folder or lie under it: a subfolder is kept, a
            // sibling falls back to the shot folder, and the shot folder itself is accepted.
            settings.SetShotDirectory(shots);
            settings.SetShotCapture(inside);
            Assert.Equal(inside, settings.ShotCaptureDirectory);
            settings.SetShotCapture(outside);
            Assert.Equal(shots, settings.ShotCaptureDirectory);
            settings.SetShotCapture(shots);
            Assert.Equal(shots, settings.ShotCaptureDirectory);
        }
        finally { ThumbStore.Configure(null, 2); }
    }

    [Fact]
    public void UnwritableOutputFallsBackForThisRunWithoutOverwritingTheSavedFolder()
    {
        using var temp = new TempFolder();
        // A file named blocker makes blocker/output impossible to create, so the saved output
        // folder cannot be made.
        File.WriteAllText(temp.File("blocker"), "a file where a folder should be");
        var unwritable = temp.File("blocker/output");
        File.WriteAllText(temp.File(CommonSettings.FileName), JsonSerializer.Serialize(new Dictionary<string, string> { ["outputDirectory"] = unwritable }));

        var settings = new CommonSettings(temp.Path);
        // EnsureOutputDirectory swaps in DefaultOutputDirectory for the live value only.
        settings.EnsureOutputDirectory();
        Assert.Equal(CommonSettings.DefaultOutputDirectory, settings.OutputDirectory);

        // Saving another setting writes back the configured path rather than the fallback in use,
        // while the live value stays the fallback.
        settings.SetFilePrefix("Take");
        Assert.Equal(unwritable, Saved(temp)["outputDirectory"]);
        Assert.Equal("Take", Saved(temp)["filePrefix"]);
        Assert.Equal(CommonSettings.DefaultOutputDirectory, settings.OutputDirectory);

        var chosen = temp.File("chosen");
        // An explicit choice does replace the saved path.
        settings.SetOutputDirectory(chosen);
        Assert.Equal(chosen, Saved(temp)["outputDirectory"]);
    }

    [Fact]
    public void BitrateScalesWithTheRegionAndTheAudioLabelSaysTheFormat()
    {
        // The bitrate grows with the pixel count: 1920×1080 at 60 gives 60,000,000, four times the
        // pixels give 240,000,000, a quarter gives 15,000,000, and a zero width gives 0.
        Assert.Equal(60_000_000, EncodingProfile.Bitrate(60, 1920, 1080));
        Assert.Equal(240_000_000, EncodingProfile.Bitrate(60, 3840, 2160));
        Assert.Equal(15_000_000, EncodingProfile.Bitrate(60, 960, 540));
        Assert.Equal(0, EncodingProfile.Bitrate(60, 0, 1080));
        // Default RecordingOptions give 48 kHz, two channels and 192 kbps; one channel shows as
        // mono and 44100 is written as 44.1.
        Assert.Equal("48 kHz · 스테레오 · 192 kbps", EncodingProfile.AudioLabel(new RecordingOptions()));
        Assert.Equal("44.1 kHz · 모노 · 128 kbps", EncodingProfile.AudioLabel(new RecordingOptions() with { SampleRate = 44100, Channels = 1, AudioKbps = 128 }));
    }

    [Fact]
    public void SettingsWindowOffersOnlyValuesTheSettingsKeep()
    {
        // The XAML is loaded from the source tree four folders above the test output.
        var xaml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "../../../../src/AX/SettingsWindow.xaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Finds the one element whose x:Name matches and returns its children; Single throws if
        // the name is missing or repeated.
        IEnumerable<XElement> Items(string name) => xaml.Descendants().Single(e => (string?)e.Attribute(x + "Name") == name).Elements();

        // The offered bitrates must equal AudioKbpsChoices in order and text, and each thumbnail
        // limit Tag must parse invariantly into ExplorerLook's cache-limit range.
        Assert.Equal(EncodingProfile.AudioKbpsChoices.Select(kbps => $"{kbps} kbps"), Items("AudioKbpsChoice").Select(item => (string?)item.Attribute("Content")));
        Assert.All(Items("ThumbLimitChoice"), item =>
            Assert.InRange(double.Parse((string)item.Attribute("Tag")!, CultureInfo.InvariantCulture), ExplorerLook.CacheLimitMinGb, ExplorerLook.CacheLimitMaxGb));
    }

    [Fact]
    public void StorageMoveMovesWhatIsFreeAndSaysWhatWasLeft()
    {
        using var temp = new TempFolder();
        // Creating old/cache/ab and taking its parent makes from equal old/cache, with one nested
        // subfolder to move.
        var from = Directory.CreateDirectory(temp.File("old/cache/ab")).Parent!.FullName;
        var to = temp.File("new/cache");
        File.WriteAllText(Path.Combine(from, "ab", "one.jpg"), "1");
        File.WriteAllText(Path.Combine(from, "two.jpg"), "2");

        // With an empty target every file moves, including the nested one, and the emptied source
        // folder is removed.
        var all = StorageMove.Move(from, to, "썸네일");
        Assert.Equal(StorageMove.Outcome.Moved, all.Outcome);
        Assert.True(all.Moved);
        Assert.True(File.Exists(Path.Combine(to, "ab", "one.jpg")));
        Assert.False(Directory.Exists(from));

        // Second run: two.jpg already exists at the target, so it stays behind and the target
        // keeps "2", while three.jpg moves; the note counts the one file left.
        Directory.CreateDirectory(from);
        File.WriteAllText(Path.Combine(from, "two.jpg"), "again");
        File.WriteAllText(Path.Combine(from, "three.jpg"), "3");
        var some = StorageMove.Move(from, to, "썸네일");
        Assert.Equal(StorageMove.Outcome.Partial, some.Outcome);
        Assert.Contains("1개는 옮기지 못해", some.Note);
        Assert.Equal("2", File.ReadAllText(Path.Combine(to, "two.jpg")));
        Assert.True(File.Exists(Path.Combine(from, "two.jpg")));

        // Third run: only the conflicting two.jpg remains, so nothing moves and the outcome is
        // Failed.
        var none = StorageMove.Move(from, to, "썸네일");
        Assert.Equal(StorageMove.Outcome.Failed, none.Outcome);
        Assert.False(none.Moved);
    }
}
