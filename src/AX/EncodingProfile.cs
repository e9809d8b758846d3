using System.Globalization;

namespace AX;

/// <summary>The encoder's choices and the arithmetic that turns them into what the encoder is told.</summary>
public static class EncodingProfile
{
    /// <summary>The region a reference bitrate is given for.</summary>
    private const double ReferencePixels = 1920 * 1080;

    public static IReadOnlyList<VideoCodec> Codecs { get; } =
    [
        new("h264", "H.264"),
        new("hevc", "HEVC (H.265)"),
        new("av1", "AV1"),
    ];

    public static readonly int[] SampleRates = [44100, 48000];

    public static readonly int[] AudioKbpsChoices = [128, 192, 256, 320];

    /// <summary>
    /// The video bitrate in BITS per second: the reference megabits for 1080p scaled by the
    /// region's pixel count, so a smaller region is not given a 1080p budget.
    /// </summary>
    public static long Bitrate(double referenceMbps, int width, int height) =>
        width <= 0 || height <= 0 || !double.IsFinite(referenceMbps) || referenceMbps <= 0
            ? 0
            : (long)Math.Round(referenceMbps * 1_000_000 * (width * (double)height) / ReferencePixels);

    /// <summary>The sound as it is saved: "48 kHz · 스테레오 · 192 kbps".</summary>
    public static string AudioLabel(RecordingOptions options) =>
        $"{(options.SampleRate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)} kHz · {(options.Channels == 1 ? "모노" : "스테레오")} · {options.AudioKbps} kbps";
}
