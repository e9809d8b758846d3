/*
 * Tests media helpers that run ffmpeg: probing size and duration, building a thumbnail strip, and
 * giving up on a frame read that stalls. It also tests ThumbStore's cache of per-file info, strips
 * and frames, keyed by the file's identity. Tests in the "thumb store" collection run one at a
 * time, because ThumbStore is process-wide and Configure changes it for every caller.
 */
using System.IO;

/// <summary>ThumbStore is one store for the process, and CommonSettings configures it when it reads: one collection for both.</summary>
[CollectionDefinition("thumb store", DisableParallelization = true)]
public class ThumbStoreCollection;

[Collection("thumb store")]
public class MediaTests
{
    /// <summary>
    /// The clip is a 3-second, 160x90 test pattern at 10 frames per second with a keyframe every 5
    /// frames, made from ffmpeg's lavfi source, so ffmpeg must be on PATH.
    /// </summary>
    static async Task<string> MakeClip(TempFolder temp)
    {
        var clip = temp.File("clip.mp4");
        await MediaTools.RunAsync("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=3",
            "-pix_fmt", "yuv420p", "-g", "5", clip);
        return clip;
    }

    [Fact]
    public async Task ProbeAndStripRunThroughFfmpeg()
    {
        using var temp = new TempFolder();
        var clip = await MakeClip(temp);

        var probe = await MediaTools.ProbeAsync(clip, CancellationToken.None);
        Assert.Equal((160, 90), (probe.Width, probe.Height));
        Assert.InRange(probe.Duration, 2.9, 3.1);

        var strip = temp.File("strip.jpg");
        // The strip is made with the same thread and priority arguments as background work, so the
        // test runs the real command line.
        using (var process = MediaTools.Start("ffmpeg", [.. MediaTools.BackgroundThreads(false), .. Thumbnails.StripArguments(clip, probe.Duration, strip)],
                   ToolPriority.ForBackgroundWork))
        {
            await process.WaitForExitAsync();
            Assert.Equal(0, process.ExitCode);
        }
        var made = await MediaTools.ProbeAsync(strip, CancellationToken.None);
        // The strip holds 16 frames side by side, each 320x180, so it is 5120 wide and 180 high.
        Assert.Equal(16 * 320, made.Width);
        Assert.Equal(180, made.Height);

        // Probing a missing file surfaces as an IOException.
        await Assert.ThrowsAsync<IOException>(() => MediaTools.ProbeAsync(temp.File("missing.mp4"), CancellationToken.None));
    }

    /// <summary>
    /// This test runs only off Windows. It puts a shell script named ffmpeg first on PATH that
    /// sleeps and never writes, so the frame read has to end at its own time limit.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task AFrameRunThatNeverEndsIsKilledAtItsTimeLimit()
    {
        using var temp = new TempFolder();
        var clip = await MakeClip(temp);
        var bin = Directory.CreateDirectory(temp.File("bin")).FullName;
        var stalled = Path.Combine(bin, "ffmpeg");
        File.WriteAllText(stalled, "#!/bin/sh\nexec sleep 120\n");     // never writes, never closes its output
        File.SetUnixFileMode(stalled, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            // ThumbDecode's public face hands out WPF bitmaps, which do not load here: the frame is read below them
            var frame = typeof(ThumbDecode).GetMethod("VideoFrame", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            // VideoFrame is private and reached by reflection. The 60-second WaitAsync fails the
            // test if the stalled run is never ended, and the expected result is no bytes with the
            // probed 160x90 size.
            var made = await Task.Run(() => ((byte[]?, int, int))frame.Invoke(null, [clip, 256])!).WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal((null, 160, 90), made);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void EntriesAreFoundFollowCarryAndGoOnClear()
    {
        using var temp = new TempFolder();
        var clip = temp.File("a.mp4");
        File.WriteAllText(clip, "not really a film");
        // Configure points the store at a temp folder; the finally block sets it back to null so
        // other tests see the default.
        ThumbStore.Configure(temp.File("thumbs"), 2);
        try
        {
            // Carry moves the cached entries to the renamed file's new key, so afterwards the old
            // key finds nothing.
            var key = ThumbStore.Key(new FileInfo(clip));
            ThumbStore.Note(key, new ThumbStore.Info(160, 90, 3.5, false, false));
            File.WriteAllBytes(ThumbStore.StripPath(key), [1, 2, 3]);
            ThumbStore.Write(key, 256, [4, 5, 6, 7]);

            Assert.Equal(3.5, ThumbStore.FindInfo(key)!.Value.Seconds);
            Assert.NotNull(ThumbStore.FindStrip(key));
            Assert.StartsWith(ThumbStore.CacheIn(temp.File("thumbs")), ThumbStore.StripPath(key));

            var renamed = temp.File("b.mp4");
            File.Move(clip, renamed);
            ThumbStore.Carry(clip, renamed);
            var moved = ThumbStore.Key(new FileInfo(renamed));
            Assert.NotEqual(key, moved);
            Assert.Null(ThumbStore.FindInfo(key));
            Assert.Equal(160, ThumbStore.FindInfo(moved)!.Value.Width);
            Assert.NotNull(ThumbStore.FindStrip(moved));

            // Clear returns the bytes it removed, which equal SizeBytes taken just before.
            var size = ThumbStore.SizeBytes();
            Assert.Equal(size, ThumbStore.Clear());
            Assert.Equal(0, ThumbStore.SizeBytes());
            Assert.Null(ThumbStore.FindInfo(moved));
            Assert.Null(ThumbStore.FindStrip(moved));
        }
        finally { ThumbStore.Configure(null, 2); }
    }

    [Fact]
    public void KeyChangesWhenTheFileChanges()
    {
        using var temp = new TempFolder();
        var path = temp.File("c.mp4");
        File.WriteAllText(path, "one");
        // The key stays the same for an unchanged file, but it changes when the content grows and
        // again when only the last-write time changes.
        var first = ThumbStore.Key(new FileInfo(path));
        Assert.Equal(first, ThumbStore.Key(new FileInfo(path)));
        File.WriteAllText(path, "one and more");
        Assert.NotEqual(first, ThumbStore.Key(new FileInfo(path)));
        var later = ThumbStore.Key(new FileInfo(path));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
        Assert.NotEqual(later, ThumbStore.Key(new FileInfo(path)));
    }
}
