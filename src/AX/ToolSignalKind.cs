namespace AX;

/// <summary>ToolSignal.Message 의 wParam 에 실리는 기별 · 모든 도구가 한 번호 공간을 쓴다.</summary>
public enum ToolSignalKind
{
    /// <summary>
    /// Every tool shares these numbers, so existing values must not be renumbered.
    /// </summary>
    SettingsChanged = 1,
    RecordingStarted = 2,
    RecordingStopped = 3,

    /// <summary>같은 설치의 도구가 업데이트를 받아 두었거나 「나중에」를 골랐다 · AppUpdate 가 받는다.</summary>
    UpdateChanged = 10,
}
