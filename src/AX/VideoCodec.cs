namespace AX;

/// <summary>A codec the recorder can encode with: the id names the NVENC encoder (`h264` is `h264_nvenc`).</summary>
public sealed record VideoCodec(string Id, string Label);
