namespace AX;

/// <summary>단축키가 들리는 범위 — 창 안에서만, 또는 다른 프로그램을 보고 있을 때도(전역).</summary>
public enum ShortcutScope
{
   Window,
   Global,
}
