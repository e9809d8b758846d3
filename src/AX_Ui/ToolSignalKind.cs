namespace AX;

/// <summary>ToolSignal.Message 의 wParam 에 실리는 기별 · 모든 도구가 한 번호 공간을 쓴다.</summary>
public enum ToolSignalKind
{
    SettingsChanged = 1,
    RecordingStarted = 2,
    RecordingStopped = 3,
}
