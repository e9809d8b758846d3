namespace EVRARO;

using System.Runtime.InteropServices;

/// <summary>
/// 다른 프로그램을 보고 있을 때도 듣는 녹화 단축키(Shortcuts.GlobalOnes 가운데 캡처 키가 아닌 것)를 창에 RegisterHotKey 로 건다.
/// 걸린 키마다 id 가 하나씩이다.
/// </summary>
public static class GlobalHotkeys {
  /// <summary>
  /// Ids count up from here, one per key. HotkeyRelay.HotkeyProc looks in this table before
  /// ShotHotkeys, so an id shared with ShotHotkeys would resolve to the global key.
  /// </summary>
  internal const int FirstId = 0x7100;
  const int ErrorHotkeyAlreadyRegistered = 1409;

  [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);

  static readonly Dictionary<int, string> Registered = new();

  /// <summary>마지막으로 걸지 못한 키 — 다른 프로그램이 쥐고 있다.</summary>
  public static string? LastFailed { get; private set; }

  /// <summary>WM_HOTKEY 의 id 가 가리키는 기능.</summary>
  public static string? IdOf(int id) {
    lock (Registered)
      return Registered.GetValueOrDefault(id);
  }

  /// <summary>표에서 그 기능의 키 — 적힌 키가 없거나 읽을 수 없으면 기본값.</summary>
  public static string KeyOf(ShortcutDef definition, IReadOnlyDictionary<string, string> shortcuts) =>
    shortcuts.TryGetValue(definition.Id, out var text) && ShortcutKey.TryParse(text, out var key) ? key.ToString() : definition.Default;

  /// <summary>이 도구가 듣는 전역 키 — 녹화 키를 맡는 도구는 모든 전역 키, 아니면 캡처 키만. 전역으로 걸 수 없는 키는 빠진다.</summary>
  public static List<(HotkeyBinding Binding, string Id)> Bindings(IReadOnlyDictionary<string, string> shortcuts, bool recordKeys) =>
    Shortcuts.GlobalOnes
      .Where(d => recordKeys || ShotHotkeys.Ids.Contains(d.Id))
      .Select(d => (Ok: HotkeyBinding.TryParse(KeyOf(d, shortcuts), out var binding), Binding: binding, d.Id))
      .Where(b => b.Ok)
      .Select(b => (b.Binding, b.Id))
      .ToList();

  /// <summary>녹화 키를 건다. 모두 걸었으면 참. held 가 있으면 다른 프로그램이 쥔 키는 실패 대신 held 에 모은다.</summary>
  public static bool Register(IntPtr hwnd, IReadOnlyDictionary<string, string> shortcuts, List<string>? held) {
    // Keys already held by this window are released first, so registering the same chord again
    // cannot fail as already registered.
    Unregister(hwnd);
    LastFailed = null;
    var ok = true;
    // An id is used up even when its key fails, so the same table always gives each key the same
    // id.
    var id = FirstId;
    foreach (var (binding, name) in Bindings(shortcuts, true).Where(b => !ShotHotkeys.Ids.Contains(b.Id)))
      if (!Take(Registered, hwnd, id++, binding, name, held, out var taken)) {
        // Only the first failed key is kept.
        LastFailed ??= binding.ToString();
        ok = false;
      } else if (!taken)
        held!.Add(name);
    return ok;
  }

  public static void Unregister(IntPtr hwnd) => Release(Registered, hwnd);

  /// <summary>키 하나를 건다. 다른 프로그램이 쥔 키는 held 가 있으면 걸지 않은 채 참(taken 거짓), 없으면 거짓.</summary>
  internal static bool Take(Dictionary<int, string> registered, IntPtr hwnd, int id, HotkeyBinding binding, string name, List<string>? held, out bool taken) {
    taken = false;
    try {
      // MOD_NOREPEAT makes a held key send one WM_HOTKEY instead of auto-repeating.
      if (RegisterHotKey(hwnd, id, binding.Modifiers | HotkeyBinding.ModNoRepeat, binding.Vk)) {
        lock (registered)
          registered[id] = name;
        taken = true;
        return true;
      }
      // Only "already registered" with held given counts as success; any other error is a failure.
      return Marshal.GetLastWin32Error() == ErrorHotkeyAlreadyRegistered && held != null;
    } catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) {
      return false;
    }
  }

  internal static void Release(Dictionary<int, string> registered, IntPtr hwnd) {
    int[] ids;
    lock (registered) {
      // The ids are copied and cleared under the lock, and the native calls run outside it.
      ids = registered.Keys.ToArray();
      registered.Clear();
    }
    foreach (var id in ids)
      try {
        UnregisterHotKey(hwnd, id);
      } catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) {
      }
  }
}
