namespace EVRARO;

using System.IO;
using Microsoft.Win32;

/// <summary>
/// 화면 찍기 키(shot.capture)를 창에 건다. Windows 가 Print Screen 을 제 캡처 도구에 쓰도록 설정돼 있으면 Problem 이 그렇다고 말한다.
/// </summary>
public static class ShotHotkeys {
  /// <summary>
  /// Ids count up from here, one per binding. IdOf maps them back to the function id.
  /// </summary>
  const int FirstId = 0x7200;

  /// <summary>찍기 키의 기능 id.</summary>
  public static readonly IReadOnlyList<string> Ids = ["shot.capture"];

  static readonly Dictionary<int, string> Registered = new();
  /// <summary>
  /// Until Register runs, Problem judges the default key.
  /// </summary>
  static string _lastKey = Shortcuts.Find("shot.capture")?.Default ?? "PrtSc";

  /// <summary>찍기 키가 Print Screen 인데 Windows 가 그 키를 제 캡처 도구에 쓸 때의 안내. 아니면 null.</summary>
  public static string? Problem => _lastKey == "PrtSc" && WindowsTakesPrintScreen()
    ? "Print Screen 은 Windows 캡처 도구가 먼저 받습니다 · 설정 › 접근성 › 키보드에서 'Print Screen 키로 화면 캡처 열기'를 끄거나 다른 키를 고르세요."
    : null;

  static bool WindowsTakesPrintScreen() {
    try {
      // A missing value or one that is not an int counts as off. Off Windows this is always false.
      return OperatingSystem.IsWindows() && Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Keyboard", "PrintScreenKeyForSnippingEnabled", 0) is int on && on != 0;
    } catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException) {
      return false;
    }
  }

  public static string? IdOf(int id) {
    lock (Registered)
      return Registered.GetValueOrDefault(id);
  }

  /// <summary>찍기 키를 건다. 걸었으면 참. 다른 프로그램이 쥔 키는 held 가 있으면 held 에 모은다.</summary>
  public static bool Register(IntPtr hwnd, IReadOnlyDictionary<string, string> shortcuts, List<string>? held) {
    // Old registrations are cleared first, so a changed key does not leave the previous one held.
    Unregister(hwnd);
    var ok = true;
    var id = FirstId;
    foreach (var (binding, name) in GlobalHotkeys.Bindings(shortcuts, false)) {
      // This keeps the text of the last binding. With a single id, that is the capture key that
      // Problem checks.
      _lastKey = binding.ToString();
      if (!GlobalHotkeys.Take(Registered, hwnd, id++, binding, name, held, out var taken))
        ok = false;
      else if (!taken)
        held!.Add(name);
    }
    // False if any binding failed.
    return ok;
  }

  public static void Unregister(IntPtr hwnd) => GlobalHotkeys.Release(Registered, hwnd);
}
