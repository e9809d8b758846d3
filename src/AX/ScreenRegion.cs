namespace AX;

/// <summary>The size, in pixels, of what the recorder captures.</summary>
public readonly record struct ScreenRegion(int Width, int Height);
