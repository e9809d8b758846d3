namespace AX;

/// <summary>저장 위치 옮기기의 결과.</summary>
public sealed record StorageMoveResult(bool Asked, bool Moved, string? Note, StorageMove.Outcome? Outcome = null)
{
    /// <summary>묻지도 옮기지도 않은 결과.</summary>
    public static readonly StorageMoveResult None = new(false, false, null);
}
