using System.IO;
using System.Text.Json;

namespace AX;

/// <summary>녹화 설정 — 녹화기(axc)의 설정 파일 axc.json 에 녹화 선택과 커서 찍기를 둔다. 설정 창의 녹화 · 장치 페이지가 읽고 적는다.</summary>
public sealed class RecorderSettings : SettingsBook<RecorderSettings.State>
{
    public const string FileName = "axc.json";

    /// <summary>
    /// These defaults (plain RecordingOptions, cursor off) match RestoreNvidiaDefaults, so keep the
    /// two in step.
    /// </summary>
    public RecorderSettings(string? folder = null) : base(Path.Combine(folder ?? SettingsFolder.Default, FileName), new State(new RecordingOptions(), false)) { }

    public RecordingOptions Recording => Current.Recording;

    public bool CaptureCursor => Current.CaptureCursor;

    public void SetRecording(RecordingOptions value) => Commit(Current with { Recording = value });

    public void SetCaptureCursor(bool enabled) => Commit(Current with { CaptureCursor = enabled });

    /// <summary>NVIDIA 초기값 — RecordingOptions 의 바탕값에 커서는 끈다.</summary>
    public void RestoreNvidiaDefaults() => Commit(new State(new RecordingOptions(), false));

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        // A missing or unreadable "recording" entry keeps the default options.
        if (Json<RecordingOptions>(saved, "recording") is { } recording) state = state with { Recording = recording };
        // Without a saved value, the cursor setting keeps its current value, which is off by
        // default.
        state = state with { CaptureCursor = Flag(saved, "captureCursor", state.CaptureCursor) };
    }

    /// <summary>
    /// These keys must match the ones Read looks up, or saved values are lost on the next load.
    /// </summary>
    protected override Dictionary<string, string> Write(State state) => new()
    {
        ["recording"] = JsonSerializer.Serialize(state.Recording),
        ["captureCursor"] = state.CaptureCursor.ToString(),
    };

    public sealed record State(RecordingOptions Recording, bool CaptureCursor);
}
