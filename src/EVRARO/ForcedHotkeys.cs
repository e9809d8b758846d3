namespace EVRARO;

using System.Runtime.InteropServices;

/// <summary>
/// 다른 프로그램이 RegisterHotKey 로 먼저 쥔 키도 듣도록 거는 저수준 키보드 훅. 지켜볼 키가 눌리면 onKey 에 기능 id 를 넘기고
/// 그 키는 다른 프로그램에 가지 않게 삼킨다. 훅은 만든 스레드의 메시지 루프에서 돈다.
/// </summary>
public sealed class ForcedHotkeys : IDisposable {
  const int WhKeyboardLl = 13, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
  const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;

  delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

  [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);
  [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
  [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);

  readonly Action<string> _onKey;
  /// <summary>
  /// The delegate is kept in a field so the garbage collector cannot collect it while the native
  /// hook still calls it.
  /// </summary>
  readonly HookProc _proc;
  IntPtr _hook;
  volatile (HotkeyBinding Binding, string Id)[] _watched = [];

  public ForcedHotkeys(Action<string> onKey) {
    _onKey = onKey;
    _proc = OnKey;
    try {
      // A low-level keyboard hook is always global, so the thread id is 0. If the call fails,
      // _hook stays zero and Active reports false.
      _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
    } catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) {
      _hook = IntPtr.Zero;
    }
  }

  /// <summary>훅이 걸려 있는가.</summary>
  public bool Active => _hook != IntPtr.Zero;

  /// <summary>지켜볼 키를 바꾼다. 비우면 아무 키도 삼키지 않는다.</summary>
  public void Set(IEnumerable<(HotkeyBinding Binding, string Id)> bindings) => _watched = bindings.ToArray();

  IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam) {
    if (code >= 0 && (wParam == WmKeyDown || wParam == WmSysKeyDown)) {
      // The first field of KBDLLHOOKSTRUCT is the virtual-key code.
      var vk = (uint)Marshal.ReadInt32(lParam);
      foreach (var (binding, id) in _watched)
        if (binding.Vk == vk && binding.Modifiers == Held()) {
          _onKey(id);
          // A nonzero return swallows the key, so later hooks and the focused window never see it.
          return 1;
        }
    }
    // Negative codes and key-up messages must be passed on untouched.
    return CallNextHookEx(_hook, code, wParam, lParam);
  }

  static uint Held() =>
    (Down(VkMenu) ? HotkeyBinding.ModAlt : 0) | (Down(VkControl) ? HotkeyBinding.ModControl : 0) | (Down(VkShift) ? HotkeyBinding.ModShift : 0);

  /// <summary>
  /// The high bit means the key is down at this moment.
  /// </summary>
  static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

  public void Dispose() {
    if (_hook == IntPtr.Zero)
      return;
    UnhookWindowsHookEx(_hook);
    _hook = IntPtr.Zero;
    _watched = [];
  }
}
