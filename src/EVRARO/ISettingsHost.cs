namespace EVRARO;

using System.Windows;

/// <summary>
/// 설정 창이 하는 일의 계약. 도구마다 이 계약을 구현해 같은 설정 창을 쓴다.
/// </summary>
public interface ISettingsHost {
  string ShortcutFor(string id);
  /// <summary>
  /// Saves the whole map in one call, so callers must check Ok before treating the shortcuts as
  /// stored.
  /// </summary>
  Task<(bool Ok, string Why)> SaveShortcutsAsync(IReadOnlyDictionary<string, string> shortcuts);

  /// <summary>
  /// 단축키 칸을 편집하는 동안 단축키를 듣지 않게 한다.
  /// </summary>
  void SetHotkeyEditing(bool editing);
  string OutputDirectory { get; }
  string FilePrefix { get; }
  /// <summary>
  /// FilePrefix has no setter, so changes go through here. The returned string may differ from the
  /// value passed.
  /// </summary>
  string SetFilePrefix(string value);
  void OpenFolder();
  string? ChooseOutputFolder(Window owner);
  RecordingOptions SavedRecording { get; }
  void SaveRecording(RecordingOptions value);
  bool CaptureCursor { get; }
  void SetCaptureCursor(bool enabled);
  void RestoreNvidiaDefaults();
  ScreenRegion CaptureRegion { get; }
  bool IsRecording { get; }
  bool IsBusy { get; }
  bool IsClosing { get; }
  /// <summary>
  /// The state flags have no setters, so listeners re-read IsRecording and IsBusy when this fires.
  /// </summary>
  event EventHandler? RecordingChanged;

  /// <summary>도구마다 다른 것만 — 도구 페이지가 없으면 null.</summary>
  FrameworkElement? BuildToolPage() => null;

  /// <summary>설정 창의 페이지 순서. 도구가 바꿀 때만 덮는다.</summary>
  IReadOnlyCollection<SettingsPage> Pages => new[] { SettingsPage.Shortcuts, SettingsPage.Storage, SettingsPage.Recording, SettingsPage.Devices, SettingsPage.Thumbs, SettingsPage.About };

  /// <summary>단축키 페이지의 행 목록.</summary>
  IReadOnlyList<ShortcutDef> ShortcutRows => Shortcuts.All;

  /// <summary>도구 페이지의 구분 제목 — 비우면 따로 제목을 두지 않는다.</summary>
  string ToolPageTitle => "";

  /// <summary>정보 페이지의 값.</summary>
  SettingsAbout About => SettingsAbout.Default;

  /// <summary>공용 설정. 없으면 null 이다.</summary>
  CommonSettings? Common => null;
}
