using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AX;

// Turns files into thumbnail bitmaps and their JPEGs: a picture is decoded, a video gives one frame through ffmpeg
public static class ThumbDecode
{
    const int JpegQuality = 85;

    // The size stage a width is kept at; no width means the largest
    public static int PickStage(int decodeWidth) => decodeWidth <= 0 ? ExplorerLook.ThumbLarge : ExplorerLook.ThumbStage(decodeWidth);

    // A still already in the store at this stage or a larger one, decoded at decodeWidth when that is smaller
    public static BitmapSource? ReadCached(string key, int stage, int decodeWidth)
    {
        // Distinct keeps ThumbLarge from being read twice when it is the asked stage.
        foreach (var kept in new[] { stage, ExplorerLook.ThumbLarge }.Distinct())
        {
            var path = ThumbStore.StillPath(key, kept);
            byte[] jpeg;
            try
            {
                if (!File.Exists(path)) continue;
                // A hit is marked as used, so pruning takes it last.
                jpeg = File.ReadAllBytes(ThumbStore.Touch(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Decoded smaller only when that is narrower than the kept stage, so it is never
            // scaled up. A JPEG that fails to decode falls through to the next size.
            if (Decode(jpeg, decodeWidth > 0 && decodeWidth < kept ? decodeWidth : 0) is { } image) return image;
        }
        return null;
    }

    // The still no wider than the stage, the source's own size, and the JPEG to keep; nulls when it cannot be made
    public static (BitmapSource? Image, int Width, int Height, byte[]? Jpeg) MakeImage(string path, int stage)
    {
        try
        {
            var (jpeg, width, height) = MediaFolders.IsVideo(path) || MediaFolders.IsListedVideo(path) ? VideoFrame(path, stage) : Picture(path, stage);
            // Width and height come back even with no JPEG, so a probed video still reports its
            // size.
            return jpeg is null ? (null, width, height, null) : (Decode(jpeg, 0), width, height, jpeg);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashGuard.Log("thumb-make " + Path.GetFileName(path), ex);
            return (null, 0, 0, null);
        }
    }

    static (byte[]? Jpeg, int Width, int Height) VideoFrame(string path, int stage)
    {
        var probe = MediaTools.ProbeAsync(path, CancellationToken.None).GetAwaiter().GetResult();
        // Seeks 10% into the clip, or to the start when the length is unknown. Invariant culture
        // keeps the '.' ffmpeg expects: 125 s gives "12.5".
        var at = (probe.Duration > 0 ? probe.Duration * 0.1 : 0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // min(stage, iw) never scales up; -2 keeps the aspect with an even height.
        using var process = MediaTools.Start("ffmpeg", [.. MediaTools.BackgroundThreads(AppBusy.Any), "-v", "error", "-nostdin", "-ss", at, "-i", path,
            "-frames:v", "1", "-vf", $"scale='min({stage},iw)':-2", "-f", "image2pipe", "-c:v", "mjpeg", "-q:v", "3", "-"], ToolPriority.ForBackgroundWork);
        // Stderr is drained so a full pipe cannot stall ffmpeg.
        _ = process.StandardError.ReadToEndAsync();
        using var frame = new MemoryStream();
        // Copying starts before the wait so stdout drains while ffmpeg runs.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(frame);
        // After a kill the pipe closes, so the copy below still ends.
        if (!process.WaitForExit(30000)) MediaTools.Kill(process);
        copy.GetAwaiter().GetResult();
        // Only a clean exit with some bytes counts. The size is the source's, from the probe.
        return (process.HasExited && process.ExitCode == 0 && frame.Length > 0 ? frame.ToArray() : null, probe.Width, probe.Height);
    }

    static (byte[]? Jpeg, int Width, int Height) Picture(string path, int stage)
    {
        using var stream = File.OpenRead(path);
        // Only the first frame is used. OnLoad decodes everything now, so the stream can close
        // when this returns.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        BitmapSource still = frame;
        if (frame.PixelWidth > stage)
        {
            // Uniform scale to the stage width: 4000 px at stage 256 gives 0.064, so 256 px, and
            // the height by the same factor.
            var scale = (double)stage / frame.PixelWidth;
            still = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
        }
        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(still));
        using var jpeg = new MemoryStream();
        encoder.Save(jpeg);
        // Returns the source's own pixel size, not the still's.
        return (jpeg.ToArray(), frame.PixelWidth, frame.PixelHeight);
    }

    // A JPEG decoded, at width when one is given; null when it cannot be read
    public static BitmapSource? Decode(byte[] jpeg, int width)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream in EndInit, so the MemoryStream is not needed
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(jpeg);
            // With only the width set, WPF keeps the aspect ratio.
            if (width > 0) image.DecodePixelWidth = width;
            image.EndInit();
            // Frozen so a bitmap made on a pool thread can be used on the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException or ArgumentException or IOException)
        {
            return null;
        }
    }
}
