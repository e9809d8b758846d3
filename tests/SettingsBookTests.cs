/*
 * Tests the settings files. ShotSettings writes its values to axi.json and reads them back, and it
 * turns out-of-range or malformed values into defaults. It sets an unreadable file aside as .bad,
 * and a save keeps what another instance saved and leaves a .bak. Frame strings parse only as four
 * numbers with a non-negative size. RecorderSettings keeps its options in its own file and can
 * restore defaults.
 */
using System.IO;
using System.Windows;

public class SettingsBookTests
{
    [Fact]
    public void ShotSettingsAreWrittenAndReadBack()
    {
        using var temp = new TempFolder();
        // FirstRun is true for an empty folder and false for an instance created after a save has
        // written the file.
        var first = new ShotSettings(temp.Path);
        Assert.True(first.FirstRun);
        first.SetShotDelay(5);
        first.SetShotFrame(new Rect(10.5, -20, 300, 200), maximized: true);
        first.SetShotStepSize(50);
        first.SetPick("fill", "#123456");
        first.SetShotInspectorOpen(false);
        first.SetShotColorDockClosed(true);

        var again = new ShotSettings(temp.Path);
        Assert.False(again.FirstRun);
        Assert.Equal(5, again.ShotDelay);
        Assert.Equal(new Rect(10.5, -20, 300, 200), again.ShotBounds);
        Assert.True(again.ShotMaximized);
        Assert.Equal(50, again.ShotStepSize);
        Assert.Equal("#123456", again.Pick("fill"));
        Assert.False(again.ShotInspectorOpen);
        Assert.True(again.ShotColorDockClosed);
        // Saves go through a temporary file, and none may be left behind.
        Assert.Empty(Directory.GetFiles(temp.Path, "*.tmp"));
    }

    [Fact]
    public void OutOfRangeValuesFallBackToDefaults()
    {
        using var temp = new TempFolder();
        // Every value here is out of range or of the wrong kind: delay 7, step 500, stroke width
        // 0, a frame of zero width, smoothing 140, an unknown pencil tool, a non-boolean copy flag
        // and a negative side width.
        File.WriteAllText(temp.File("axi.json"), """
            {"shotDelay":"7","shotStepSize":"500","shotStrokeWidth":"0","shotBounds":"1 2 0 5",
             "shotSmoothing":"140","shotPencilTool":"crayon","shotCopy":"maybe","shotSideWidth":"-3"}
            """);
        var settings = new ShotSettings(temp.Path);
        // Rejected values read as defaults: a delay of 0, null for the optional values, and true
        // for shotCopy.
        Assert.Equal(0, settings.ShotDelay);
        Assert.Null(settings.ShotStepSize);
        Assert.Null(settings.ShotStrokeWidth);
        Assert.Null(settings.ShotBounds);
        Assert.Null(settings.ShotSmoothing);
        Assert.Null(settings.ShotPencilTool);
        Assert.True(settings.ShotCopy);
        Assert.Null(settings.ShotSideWidth);
    }

    [Fact]
    public void UnreadableFileIsSetAsideAndDefaultsUsed()
    {
        using var temp = new TempFolder();
        // The broken file is renamed to axi.json.bad and defaults apply; the next save writes a
        // fresh axi.json.
        File.WriteAllText(temp.File("axi.json"), "{ this is not json");
        var settings = new ShotSettings(temp.Path);
        Assert.Equal(0, settings.ShotDelay);
        Assert.True(settings.ShotSideOpen);
        Assert.True(File.Exists(temp.File("axi.json.bad")));
        Assert.False(File.Exists(temp.File("axi.json")));

        settings.SetShotDelay(3);
        Assert.Equal(3, new ShotSettings(temp.Path).ShotDelay);
    }

    [Fact]
    public void SaveKeepsWhatAnotherWriterSavedMeanwhile()
    {
        using var temp = new TempFolder();
        var one = new ShotSettings(temp.Path);
        var other = new ShotSettings(temp.Path);
        // The two instances save different keys. A third reader sees both, the second instance
        // itself now reports the delay, and a .bak copy is left beside the file.
        one.SetShotDelay(3);
        other.SetShotTopmost(true);

        var read = new ShotSettings(temp.Path);
        Assert.Equal(3, read.ShotDelay);
        Assert.True(read.ShotTopmost);
        Assert.Equal(3, other.ShotDelay);
        Assert.True(File.Exists(temp.File("axi.json.bak")));
    }

    [Fact]
    public void FramesRoundTripAndBadOnesAreRefused()
    {
        // FormatFrame writes X Y W H so that ParseFrame reads the same numbers back, fractions and
        // negative X included. Three numbers, a non-number or a negative width give null.
        var text = SettingsBook<ShotSettings.State>.FormatFrame(-1920.25, 0, 1280.5, 720);
        Assert.Equal((-1920.25, 0d, 1280.5, 720d), SettingsBook<ShotSettings.State>.ParseFrame(text));
        Assert.Null(SettingsBook<ShotSettings.State>.ParseFrame("1 2 3"));
        Assert.Null(SettingsBook<ShotSettings.State>.ParseFrame("1 2 x 4"));
        Assert.Null(SettingsBook<ShotSettings.State>.ParseFrame("1 2 -3 4"));
        Assert.Null(SettingsBook<ShotSettings.State>.ParseFrame(null));
    }

    [Fact]
    public void RecordingOptionsAndCursorAreKeptInAxcJsonAndNvidiaDefaultsTurnTheCursorOff()
    {
        using var temp = new TempFolder();
        var recorder = new RecorderSettings(temp.Path);
        // These options go to RecorderSettings.FileName, not to axi.json, and come back equal as a
        // record.
        recorder.SetRecording(new RecordingOptions(Codec: "hevc", Fps: 30, MicDevice: "mic-1"));
        recorder.SetCaptureCursor(true);

        var again = new RecorderSettings(temp.Path);
        Assert.Equal(new RecordingOptions(Codec: "hevc", Fps: 30, MicDevice: "mic-1"), again.Recording);
        Assert.True(again.CaptureCursor);
        Assert.True(File.Exists(temp.File(RecorderSettings.FileName)));

        // RestoreNvidiaDefaults resets the options to a default RecordingOptions and turns cursor
        // capture off, and both survive a reload.
        again.RestoreNvidiaDefaults();
        var restored = new RecorderSettings(temp.Path);
        Assert.Equal(new RecordingOptions(), restored.Recording);
        Assert.False(restored.CaptureCursor);
    }
}
