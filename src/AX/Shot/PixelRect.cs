namespace AX.Shot;

/// <summary>화면 픽셀 단위의 사각형 — 가상 화면 좌표.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
