namespace AX;

/// <summary>A sound device as Windows names it: its endpoint id and friendly name.</summary>
public sealed record AudioDevice(string Id, string Name);
