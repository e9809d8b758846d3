namespace AX.Shot;

/// <summary>찍을 수 있는 대상 하나 — 창이나 모니터, 그 이름과 화면 픽셀 자리.</summary>
public sealed record ShotTarget(string Name, PixelRect Bounds);
