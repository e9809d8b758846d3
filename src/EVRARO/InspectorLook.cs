namespace EVRARO;
/// <summary>비전 인스펙터 접이 상자의 수치와 문구. AXC·AXMark 가 같아야 하므로 한곳에 둔다.</summary>
public static class InspectorLook {
  /// <summary>이름표 — 제목이 아니라 패널의 이름임을 나타낸다.</summary>
  public const string Title = "INSPECTOR";
  /// <summary>상자의 안내 문구 · 단축키가 있으면 뒤에 붙는다.</summary>
  public const string Fold = "인스펙터 접기", Unfold = "인스펙터 펴기";
  /// <summary>접힌 상자의 세로 띠 너비.</summary>
  public const double FoldedRail = 40;
  /// <summary>토글의 단축키 id.</summary>
  public const string ShortcutId = "inspector.panel";

  /// <summary>
  /// A blank or whitespace shortcut adds nothing. For example, Tip(false, "F2") gives Unfold + " ·
  /// F2", and Tip(true, null) gives just Fold.
  /// </summary>
  public static string Tip(bool open, string? shortcut)
    => (open ? Fold : Unfold) + (string.IsNullOrWhiteSpace(shortcut) ? "" : " · " + shortcut);
}
