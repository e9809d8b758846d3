namespace AX;

/// <summary>단축키 하나의 정의 — 기능 ID · 이름 · 기본 키 · 설정 창의 묶음 · 들리는 범위.</summary>
public sealed class ShortcutDef(string id, string label, string @default, string group, ShortcutScope scope = ShortcutScope.Window)
{
   public string Id { get; } = id;
   public string Label { get; } = label;
   public string Default { get; } = @default;
   public string Group { get; } = group;
   public ShortcutScope Scope { get; } = scope;
}
