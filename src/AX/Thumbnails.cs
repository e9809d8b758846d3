using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AX;

// Video thumbnails and preview strips, made with ffmpeg and kept in ThumbStore.
public static class Thumbnails
{
    const int StripFramesKept = 8;

    // At most two ffmpeg runs at a time, and only one more while the app is busy
    static readonly SemaphoreSlim Gate = new(2);
    static readonly SemaphoreSlim BusyGate = new(1);

    // The clip's length in seconds and its size, from the store or by probing the file, and kept.
    // Null when the file is unknown, cancelled or could not be probed
    public static async Task<(double Seconds, int Width, int Height)?> InfoAsync(string path, CancellationToken token = default)
    {
        var found = await Task.Run(() =>
        {
            var fileKey = KeyOf(path);
            return (Key: fileKey, Info: fileKey is null ? null : ThumbStore.FindInfo(fileKey));
        }).ConfigureAwait(false);
        var key = found.Key;
        // Cannot happen for a file that exists and has a key.
        if (key is null) return null;                            // a file we cannot tell apart from another
        // Info with no length yet, such as one noted only for a failure, still leads to a probe.
        if (found.Info is { Seconds: > 0 } length) return (length.Seconds, length.Width, length.Height);

        // The wait is outside the try, so Release runs only after the gate was actually taken.
        try { await Gate.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        try
        {
            var probe = await MediaTools.ProbeAsync(path, token).ConfigureAwait(false);
            ThumbStore.Note(key, new ThumbStore.Info(probe.Width, probe.Height, probe.Duration, false, false));
            return (probe.Duration, probe.Width, probe.Height);
        }
        catch (Exception)
        {
            // Any probe failure, cancellation included, gives null and notes nothing.
            return null;
        }
        finally { Gate.Release(); }
    }

    // Never scaled
    public static Task<BitmapSource?> ForAsync(string path, CancellationToken token = default)
        => LoadAsync(path, token, decodeWidth: 0);

    // Scaled to decodeWidth on the way up, if the thumb is bigger than that
    public static Task<BitmapSource?> ForAsync(string path, int decodeWidth, CancellationToken token)
        => LoadAsync(path, token, decodeWidth);

    // Only what is already on disk: no video is started either
    public static Task<BitmapSource?> CachedAsync(string path, int decodeWidth, CancellationToken token)
        => LoadAsync(path, token, decodeWidth, cacheOnly: true);

    // The store's key for an existing file, or null when it is missing or cannot be read
    static string? KeyOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? ThumbStore.Key(info) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    static async Task<BitmapSource?> LoadAsync(string path, CancellationToken token, int decodeWidth,
        bool cacheOnly = false)
    {
        var stage = ThumbDecode.PickStage(decodeWidth);

        var (key, image, refused) = await Task.Run(() =>
        {
            var found = KeyOf(path);
            if (found is null) return (null as string, null as BitmapSource, false);
            var cache = ThumbDecode.ReadCached(found, stage, decodeWidth);
            // The Failed flag is checked only when no cached still was found.
            return (found, cache, cache is null && ThumbStore.FindInfo(found) is { Failed: true });
        }).ConfigureAwait(false);

        if (key is null) return null;                    // a file we cannot tell apart from another
        if (image is not null) return image;
        if (refused) return null;
        if (cacheOnly) return null;                      // a scan never makes or starts anything

        // The token can stop the still from starting, and the await then throws; once started, it
        // runs to the end.
        var thumb = await Task.Run(() => MakeStill(path, key, stage, decodeWidth), token).ConfigureAwait(false);
        if (thumb is not null) return thumb;
        await Task.Run(() =>
        {
            // Keeps any known size and length and only sets Failed; with no entry yet the rest
            // stays zero. Later loads refuse the file until its key changes.
            var info = ThumbStore.FindInfo(key).GetValueOrDefault();
            info.Failed = true;
            ThumbStore.Note(key, info);
        }).ConfigureAwait(false);
        return null;
    }

    public static int StripsMade => Volatile.Read(ref _stripsMade);
    static int _stripsMade;

    // ffmpeg failed on the file itself rather than on a locked input
    sealed class FfmpegRefused(string message) : IOException(message);

    // One ffmpeg run that seeks to sixteen points of the clip and stacks the frames side by side
    public static string[] StripArguments(string path, double seconds, string output)
    {
        var list = new List<string> { "-v", "error", "-nostdin", "-y" };
        // Input options apply to the next -i, so each seek repeats them. Keyframes only, at the
        // nearest keyframe, for speed.
        for (int i = 0; i < ExplorerLook.ScrubFrames; i++)
            list.AddRange(["-skip_frame", "nokey", "-noaccurate_seek", "-ss",
                ExplorerLook.ScrubAtMs(seconds, i).ToString(CultureInfo.InvariantCulture) + "ms", "-i", path]);
        // setpts resets each input to time 0 so the frames line up. setsar=1 gives square pixels
        // to every piece before stacking.
        var pieces = string.Join(";", Enumerable.Range(0, ExplorerLook.ScrubFrames)
            .Select(i => $"[{i}:v:0]setpts=PTS-STARTPTS,scale={ExplorerLook.ScrubWidth}:-2,setsar=1[v{i}]"));
        var stack = string.Concat(Enumerable.Range(0, ExplorerLook.ScrubFrames).Select(i => $"[v{i}]"))
                    + $"hstack=inputs={ExplorerLook.ScrubFrames}[out]";
        // The output must stay the last argument: RunFfmpegAsync deletes arguments[^1] on a
        // timeout.
        list.AddRange(["-filter_complex", pieces + ";" + stack, "-map", "[out]", "-frames:v", "1", "-an", "-sn", output]);
        return list.ToArray();
    }

    // Only videos get a strip
    public static bool CanStrip(string path)
        => !string.IsNullOrEmpty(path)
           && (MediaFolders.IsVideo(path) || MediaFolders.IsListedVideo(path));

    public static async Task<string?> StripAsync(string path, CancellationToken token = default)
    {
        if (!CanStrip(path)) return null;
        var (key, done, refused) = await Task.Run(() =>
        {
            var found = KeyOf(path);
            return (found, found is null ? null : ThumbStore.FindStrip(found),
                   found is not null && ThumbStore.FindInfo(found) is { Failed: true });
        }).ConfigureAwait(false);

        // Cannot happen for a file that exists and has a key.
        if (key is null) return null;
        if (done is not null) return done;
        // Checked in order: a strip on disk, a refusal this session, then a stored Failed flag.
        lock (StripRefused)
        {
            if (StripRefused.Contains(key)) return null;
        }
        if (refused) return null;

        // Callers asking for the same movie at once share the one run
        Task<string?>? run;
        lock (StripRuns)
        {
            // The shared run gets no token, so one caller cancelling does not stop it for the
            // others; token only cuts this caller's wait.
            if (!StripRuns.TryGetValue(key, out run))
                StripRuns[key] = run = MakeStripAsync(path, key, CancellationToken.None);
        }
        try { return await run!.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
    }

    static async Task<string?> MakeStripAsync(string path, string key, CancellationToken token)
    {
        // MakeStripAsync is called inside the StripRuns lock. Without the yield, a run that
        // finished synchronously would remove its entry before being stored, leaving a done task
        // in the map.
        await Task.Yield(); // let the caller register this run first
        // Read once, so the gate released below is the one that was taken.
        bool busy = AppBusy.Any;
        try
        {
            try { await Gate.WaitAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return null; }
            try
            {
                if (busy)
                {
                    try { await BusyGate.WaitAsync(token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return null; }
                }
                try
                {
                    // Another run may have made it while this one waited
                    if (ThumbStore.FindStrip(key) is { } done) return done;

                    double seconds = ThumbStore.FindInfo(key) is { Seconds: > 0 } length
                        ? length.Seconds
                        : 0;
                    if (seconds <= 0)
                    {
                        try
                        {
                            // Probed without a token so the shared run is not cut short.
                            var probe = await MediaTools.ProbeAsync(path, CancellationToken.None).ConfigureAwait(false);
                            seconds = probe.Duration;
                            if (seconds > 0)
                            {
                                // Keeps any Failed and Partial flags already noted.
                                var info = ThumbStore.FindInfo(key).GetValueOrDefault();
                                info.Width = probe.Width;
                                info.Height = probe.Height;
                                info.Seconds = probe.Duration;
                                ThumbStore.Note(key, info);
                            }
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                            seconds = 0;
                        }
                    }
                    if (seconds <= 0)
                    {
                        // A clip with no known length is refused for this session only; nothing is
                        // stored.
                        Refused(key);
                        return null;
                    }
                    var target = ThumbStore.StripPath(key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Made beside the real name and moved there whole, so no reader sees a half-written file
                    var building = $"{target}.{Guid.NewGuid():N}.tmp.jpg";
                    try
                    {
                        await RunFfmpegAsync(CancellationToken.None,
                            StripArguments(path, seconds, building)).ConfigureAwait(false);
                        if (!File.Exists(building) || new FileInfo(building).Length == 0)
                        {
                            Refused(key);
                            return null;
                        }
                        File.Move(building, target, overwrite: true);
                        Interlocked.Increment(ref _stripsMade);
                        return target;
                    }
                    catch (FfmpegRefused)
                    {
                        Refused(key);
                        return null;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                               or OperationCanceledException or Win32Exception)
                    {
                        // A locked input, a timeout or an ffmpeg that cannot start is not refused,
                        // so a later call tries again. A strip made meanwhile by another run is
                        // still returned.
                        return File.Exists(target) ? target : null;
                    }
                    finally
                    {
                        // Also clears the temp file after a failed run; after the move the name is
                        // gone.
                        try { File.Delete(building); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                }
                finally
                {
                    if (busy) BusyGate.Release();
                }
            }
            finally
            {
                Gate.Release();
            }
        }
        finally
        {
            // Removed whatever the result, so the next call after this one starts a fresh run.
            lock (StripRuns) StripRuns.Remove(key);
        }
    }

    // Files ffmpeg could not make a strip of, not tried again in this session
    static readonly HashSet<string> StripRefused = new(StringComparer.Ordinal);
    /// <summary>
    /// Held in memory only; a new session tries these files again.
    /// </summary>
    internal static void Refused(string key) { lock (StripRefused) StripRefused.Add(key); }

    // One run per movie while one is going: whatever asks for it later is handed the same picture
    static readonly Dictionary<string, Task<string?>> StripRuns = new(StringComparer.Ordinal);

    // The strip cut into its frames; the last few strips cut are kept, most recently used last
    public static async Task<BitmapSource[]?> StripFramesAsync(string path, CancellationToken token = default)
    {
        var file = await StripAsync(path, token).ConfigureAwait(false);
        // Cancellation is checked only here; once cutting starts it runs to the end.
        if (file is null || token.IsCancellationRequested) return null;
        lock (StripFrames)
        {
            int found = StripFrames.FindIndex(s => string.Equals(s.File, file, StringComparison.OrdinalIgnoreCase));
            if (found >= 0)
            {
                var kept = StripFrames[found]; // and made most-recent
                StripFrames.RemoveAt(found);
                StripFrames.Add(kept);
                return kept.Pictures;
            }
        }
        // Cut outside the lock. Two callers may both cut one strip; the later result replaces the
        // earlier entry.
        var fresh = await Task.Run(() => CutStrip(file)).ConfigureAwait(false);
        if (fresh is null) return null;
        lock (StripFrames)
        {
            StripFrames.RemoveAll(s => string.Equals(s.File, file, StringComparison.OrdinalIgnoreCase));
            StripFrames.Add((file, fresh));
            while (StripFrames.Count > StripFramesKept) StripFrames.RemoveAt(0);
        }
        return fresh;
    }
    static readonly List<(string File, BitmapSource[] Pictures)> StripFrames = [];
    public static BitmapSource[]? CutStrip(string file)
    {
        try
        {
            var whole = new BitmapImage();
            // OnLoad reads the file in EndInit so it is not held open. Frozen for use across
            // threads.
            whole.BeginInit(); whole.CacheOption = BitmapCacheOption.OnLoad; whole.UriSource = new Uri(file);
            whole.EndInit(); whole.Freeze();
            // Integer split, so leftover columns on the right are dropped: 1925 px with 10 frames
            // gives 192 px each, and 5 columns go unused.
            var cut = whole.PixelWidth / ExplorerLook.ScrubFrames;
            var high = whole.PixelHeight;
            if (cut <= 0 || high <= 0) return null;
            var pictures = new BitmapSource[ExplorerLook.ScrubFrames];
            for (int i = 0; i < ExplorerLook.ScrubFrames; i++)
            {
                var picture = new CroppedBitmap(whole, new Int32Rect(i * cut, 0, cut, high));
                picture.Freeze();
                pictures[i] = picture;
            }
            return pictures;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    // The store's entries follow a renamed file
    public static void Carry(string from, string to) => ThumbStore.Carry(from, to);

    /// <summary>
    /// Matches ffmpeg's error text for a locked or busy input. Such failures become a plain
    /// IOException, so the file is not refused.
    /// </summary>
    public static bool LockedInput(string error)
        => error.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
           || error.Contains("Device or resource busy", StringComparison.OrdinalIgnoreCase)
           || error.Contains("used by another process", StringComparison.OrdinalIgnoreCase)
           || error.Contains("Resource temporarily unavailable", StringComparison.OrdinalIgnoreCase);

    // Makes the still and keeps its JPEG, scaling it down only when it is wider than asked for
    static BitmapSource? MakeStill(string path, string key, int stage, int decodeWidth)
    {
        var (image, _, _, jpeg) = ThumbDecode.MakeImage(path, stage);
        // Both are null together on failure, so the caller then marks the file Failed.
        if (image is null || jpeg is null) return null;
        ThumbStore.Write(key, stage, jpeg);
        // Already no wider than asked, so no second decode is needed.
        if (decodeWidth <= 0 || decodeWidth >= image.PixelWidth) return image;
        // If the smaller decode fails, the full-size still is returned.
        return ThumbDecode.Decode(jpeg, decodeWidth) ?? image;
    }

    static async Task RunFfmpegAsync(CancellationToken token, params string[] arguments)
    {
        using var process = MediaTools.Start("ffmpeg", [.. MediaTools.BackgroundThreads(AppBusy.Any), .. arguments],
            ToolPriority.ForBackgroundWork);
        // Stderr is kept to classify a failure. Stdout is drained so a full pipe cannot stall
        // ffmpeg.
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 30-second cap, linked to the caller's token; either one ends the wait.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            MediaTools.Kill(process);
            try { File.Delete(arguments[^1]); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // The OperationCanceledException goes on up, so the caller does not refuse the file.
            throw;
        }
        // An exit code of 0 returns even without output; the caller checks the file.
        if (process.ExitCode != 0)
        {
            var error = await errors.ConfigureAwait(false);
            throw LockedInput(error) ? new IOException(error) : new FfmpegRefused(error);
        }
    }
}
