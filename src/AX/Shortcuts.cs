namespace AX;

/// <summary>AX 도구들이 함께 쓰는 단축키 정의표.</summary>
public static class Shortcuts
{
   private const string Capture = "캡처", Session = "도구 오가기", View = "보기";

   public static IReadOnlyList<ShortcutDef> All { get; } =
   [
      new("shot.capture", "화면 찍기", "PrtSc", Capture, ShortcutScope.Global),
      new("session.shot", "AXI 로 가기", "Ctrl+1", Session),
      new("session.capture", "AXC 로 가기", "Ctrl+2", Session),
      new("session.edit", "AXE 로 가기", "Ctrl+3", Session),
      new("session.player", "AXP 로 가기", "Ctrl+4", Session),
      new("session.next", "다음 도구로", "Ctrl+Tab", Session),
      new("session.send.shot", "고른 것을 AXI 로 보내기", "Ctrl+Shift+1", Session),
      new("session.send.edit", "고른 것을 AXE 로 보내기", "Ctrl+Shift+3", Session),
      new("session.send.player", "고른 것을 AXP 로 보내기", "Ctrl+Shift+4", Session),
      new(InspectorLook.ShortcutId, "인스펙터 접기 · 펴기", "Tab", View),
   ];

   /// <summary>다른 프로그램을 보고 있을 때도 듣는 단축키.</summary>
   public static IReadOnlyList<ShortcutDef> GlobalOnes { get; } = All.Where(d => d.Scope == ShortcutScope.Global).ToArray();

   public static ShortcutDef? Find(string id) => All.FirstOrDefault(d => d.Id == id);

   /// <summary>같은 키를 둘이 가지면 하나가 다른 하나를 가로채는가 — 전역 키는 어디서나, 창 안의 키는 모두 같은 도구 창에서
   /// 들리므로 서로 다른 기능이면 겹친다.</summary>
   public static bool Clash(ShortcutDef a, ShortcutDef b) => a.Id != b.Id;

   /// <summary>ID 로 묻는 Clash — 모르는 ID 는 어느 것과도 겹치지 않는다.</summary>
   public static bool Clash(string a, string b) => Find(a) is { } first && Find(b) is { } second && Clash(first, second);
}
