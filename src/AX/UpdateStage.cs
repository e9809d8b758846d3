namespace AX;

/// <summary>업데이트가 어디까지 왔나 — 설치판이 아니면 Idle.</summary>
public enum UpdateStage
{
    Idle,
    Checking,
    Latest,
    Downloading,
    Ready,
    Failed,
}
