namespace AX;

/// <summary>
/// What a recording is made with. The defaults are the NVIDIA ones the Recording page restores:
/// H.264 at 60 FPS, 60 Mbps for 1080p, AAC, system sound on.
/// </summary>
public sealed record RecordingOptions(
    string Codec = "h264",
    int Fps = 60,
    double ReferenceMbps = 60,
    bool SystemAudio = true,
    bool Microphone = false,
    double SystemVolume = 1,
    double MicVolume = 1,
    int SampleRate = 48000,
    int Channels = 2,
    int AudioKbps = 192,
    string MicDevice = "",
    string SystemDevice = "");
