namespace EVRARO;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Interop;
using System.Windows.Threading;

/// <summary>
/// EVRARO 도구 사이에서 전역 단축키를 하나가 맡도록 묶는다.
/// <para>
/// RegisterHotKey 는 먼저 건 곳에만 WM_HOTKEY 를 보내므로, 자리를 쥔 한 프로세스만 단축키를 걸고 나머지는 그 주인에게 기별을 보낸다.
/// </para>
/// </summary>
public sealed class HotkeyRelay : IDisposable {
  readonly string _tool;
  readonly Func<IReadOnlyDictionary<string, string>> _shortcuts;
  readonly Action<string> _onKey;
  readonly Func<bool> _forced;
  readonly Dispatcher _dispatcher;
  readonly object _pauseGate = new();
  readonly Dictionary<string, long> _pauseSeen = new();

  // 강제 우선 훅 — 다른 프로그램이 이미 쥔 키가 있을 때만 건다.
  ForcedHotkeys? _force;
  bool _forcedWanted;
  bool _forceBroken;

  HwndSource? _window;
  PipeListener? _pipe;
  Process? _waitingOn;
  bool _paused, _disposed, _registered;
  volatile bool _takingOver;

  /// 이 도구가 지금 걸어 둔 표. 다른 도구가 표를 바꾸라고 올 때, 거절되면 되돌릴 곳이다.
  IReadOnlyDictionary<string, string>? _applied;

  /// 키 주인에게 보낼 멈춤 상태와 마지막으로 보낸 멈춤 상태.
  bool? _wantPaused, _sentPaused;
  bool _sendingPause;
  long _pauseSeq;

  const int TakeOverRetryMs = 500;
  const int WmHotkey = 0x0312;

  public static int AskTimeoutMs { get; set; } = 2000;

  /// <summary>녹화 단축키를 맡는 도구인가. 이 도구는 다른 주인에게 자리를 넘겨 달라고 묻는다.</summary>
  bool RecordKeys => _tool is "axc";

  /// <summary>마지막으로 걸지 못한 키 이름. 다른 도구가 단축키를 바꾸려 할 때 그 까닭을 알리는 데 쓴다.</summary>
  string? Failed { get; set; }

  /// <summary>마지막으로 만든 인스턴스.</summary>
  public static HotkeyRelay? Current { get; private set; }

  /// <summary>이 인스턴스가 실제로 단축키 자리를 쥐었는가.</summary>
  public bool IsOwner { get; private set; }

  /// <summary>자리를 맡은 뒤 알린다.</summary>
  public event Action? OwnerChanged;

  public HotkeyRelay(string tool, Func<IReadOnlyDictionary<string, string>> shortcuts, Action<string> onKey, Func<bool>? forced = null) {
    _tool = tool;
    _shortcuts = shortcuts;
    _onKey = onKey;
    _forced = forced;
    // Pipe, process and task callbacks are all marshalled back to this dispatcher.
    _dispatcher = Dispatcher.CurrentDispatcher;
    Current = this;
  }

  /// <summary>
  /// 누가 단축키를 가질지 자리를 읽고, 비어 있거나 이 도구 것이면 등록하고, 다른 도구가 쥐고 있으면 그 프로세스의 종료를 기다린다.
  /// 자리 읽기·쓰기는 Claim 으로 직렬화한다.
  /// </summary>
  public void Start() {
    if (StartupSmoke.Active)
      return;
    TryBecomeOwner();
  }

  void TryBecomeOwner() {
    if (_disposed || IsOwner)
      return;
    // The claim is held across read, register and write, so two tools starting together cannot
    // both become owner.
    using (HotkeyOwnerSlot.Claim()) {
      var (pid, _) = HotkeyOwnerSlot.Read();
      // A slot naming this process counts as free.
      if (pid != 0 && pid != Environment.ProcessId) {
        // A dead pid means the slot is stale, and this process takes it.
        var owner = Alive(pid);
        if (owner != null) {
          Wait(owner);
          // Only the record-keys tool asks the owner to step down. Other tools just wait for the
          // owner to exit.
          if (RecordKeys)
            TakeOver();
          return;
        }
      }
      _window ??= CreateWindow();
      // While paused, the slot is taken but no keys are registered until resume.
      if (!_paused)
        Apply(_shortcuts(), revert: false);
      HotkeyOwnerSlot.Write(Environment.ProcessId, _tool);
      IsOwner = true;
    }
    // The pipe opens after the claim is released. Its messages are handled on the dispatcher.
    _pipe = new(HotkeyOwnerSlot.PipeName, message => _dispatcher.BeginInvoke(() => OnOwnerMessage(message)));
    OwnerChanged?.Invoke();
  }

  /// <summary>단축키를 쥔 도구에게 자리를 넘기라고 묻는다. 넘겨받거나 자리가 빌 때까지 다시 묻는다.</summary>
  void TakeOver() {
    // Only one retry loop runs at a time. The flag is volatile because the loop clears it on a
    // pool thread.
    if (_takingOver)
      return;
    _takingOver = true;
    _ = Task.Run(async () => {
      var noted = false;
      while (!_disposed && !IsOwner) {
        var answer = AskOwner(new ToolMessage("hotkeys", action: "yield", note: Environment.ProcessId.ToString()));
        if (answer is { Action: "ok" } || SlotEmpty())
          break;
        if (!noted) {
          noted = true;
          CrashGuard.Note("hotkeys", "키 주인이 아직 자리를 넘기지 않아 다시 묻습니다");
        }
        await Task.Delay(TakeOverRetryMs).ConfigureAwait(false);
        if (SlotEmpty())
          break;
      }
      _takingOver = false;
      // The slot is always rechecked on the dispatcher. TryBecomeOwner returns at once if this
      // relay was disposed.
      _dispatcher.BeginInvoke(TryBecomeOwner);
    });
  }

  static bool SlotEmpty() {
    using (HotkeyOwnerSlot.Claim())
      return HotkeyOwnerSlot.Read().Pid == 0;
  }

  void OnYield(ToolMessage message) {
    // The owner steps down only for a live asking process. Otherwise it answers "fail".
    var stepping = IsOwner && int.TryParse(message.Note, out var pid) ? Alive(pid) : null;
    if (stepping != null) {
      Unregister();
      _paused = false;
      _pipe?.Dispose();
      _pipe = null;
      IsOwner = false;
      // The slot is cleared only if it still names this process.
      using (HotkeyOwnerSlot.Claim())
        if (HotkeyOwnerSlot.Read().Pid == Environment.ProcessId)
          HotkeyOwnerSlot.Write(0, "");
      // The old owner now waits for the asker to exit, then tries to take the slot back.
      Wait(stepping);
    }
    var reply = new ToolMessage("hotkeys", action: stepping == null ? "fail" : "ok");
    if (message.Path is { Length: > 0 } pipe)
      _ = Task.Run(() => ToolClient.Send(pipe, reply, 1500));
  }

  /// <summary>
  /// Returns the running process, which the caller must dispose, or null.
  /// </summary>
  static Process? Alive(int pid) {
    try {
      var process = Process.GetProcessById(pid);
      if (!process.HasExited)
        return process;
      process.Dispose();
    } catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception) {
    }
    return null;
  }

  void Wait(Process owner) {
    _waitingOn?.Dispose();
    _waitingOn = owner;
    try {
      owner.EnableRaisingEvents = true;
      owner.Exited += (_, _) => _dispatcher.BeginInvoke(TryBecomeOwner);
      // The process may exit before the handler is attached, so it is checked again afterwards.
      if (owner.HasExited)
        _dispatcher.BeginInvoke(TryBecomeOwner);
    } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) {
      // If exit events cannot be watched, the slot is rechecked once the dispatcher is idle.
      _dispatcher.BeginInvoke(TryBecomeOwner, DispatcherPriority.ApplicationIdle);
    }
  }

  /// <summary>WM_HOTKEY 를 받을 메시지 전용 창을 만든다.</summary>
  HwndSource CreateWindow() {
    // Parent -3 is HWND_MESSAGE. The window is never shown but still receives WM_HOTKEY.
    var window = new HwndSource(new HwndSourceParameters("EVRARO.Hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
    window.AddHook(HotkeyProc);
    return window;
  }

  IntPtr HotkeyProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
    if (msg != WmHotkey)
      return IntPtr.Zero;
    handled = true;
    var id = GlobalHotkeys.IdOf(wParam.ToInt32()) ?? ShotHotkeys.IdOf(wParam.ToInt32());
    if (id != null)
      _dispatcher.BeginInvoke(() => _onKey(id));
    return IntPtr.Zero;
  }

  bool Register(IReadOnlyDictionary<string, string> shortcuts) {
    if (_window == null)
      return false;
    // The hook is kept across re-registration; only its watched keys are emptied.
    Unregister(false);
    Registrations++;
    // 다른 프로그램이 쥔 키를 held 로 모을지 등록 전에 정한다.
    var forced = WantForced;
    var held = forced ? new List<string>() : null;
    var ok = TryRegister(shortcuts, held);
    var watched = held is { Count: > 0 } ? GlobalHotkeys.Bindings(shortcuts, RecordKeys).Where(b => held.Contains(b.Id)).ToList() : new List<(HotkeyBinding Binding, string Id)>();

    var simpleCaptures = !RecordKeys && held is { Count: > 0 } && Shortcuts.GlobalOnes.Any(d => held.Contains(d.Id));
    var need = watched.Count > 0 || simpleCaptures;
    var grab = need && Forced();
    if (grab && watched.Count > 0)
      _force!.Set(watched);
    else {
      _force?.Dispose();
      _force = null;
      // When the hook cannot be used, keys are registered again without held, so keys owned by
      // other programs count as failures.
      if (need && !grab)
        ok = TryRegister(shortcuts, null);
    }
    _forcedWanted = forced;
    return _registered = ok;
  }

  /// <summary>전역 키와 갈무리 키를 창에 건다. 전역 키가 걸렸는지 돌려준다.</summary>
  bool TryRegister(IReadOnlyDictionary<string, string> shortcuts, List<string>? held) {
    var hwnd = _window!.Handle;
    // A capture-only tool registers the record keys only to test a changed table, then releases
    // them at once. The result is what reports a conflict.
    var global = RecordKeys || RecordKeysChanged(shortcuts) ? GlobalHotkeys.Register(hwnd, shortcuts, held) : true;
    if (!RecordKeys)
      GlobalHotkeys.Unregister(hwnd);
    ShotHotkeys.Register(hwnd, shortcuts, held);
    return global;
  }

  /// <summary>훅이 지금 걸려 있는지.</summary>
  internal bool HookActive => _force?.Active ?? false;

  /// <summary>녹화 단축키가 마지막으로 건 표와 달라졌는지.</summary>
  bool RecordKeysChanged(IReadOnlyDictionary<string, string> shortcuts) {
    // With no earlier table, nothing counts as changed.
    if (_applied is not { } last)
      return false;
    return Shortcuts.GlobalOnes.Any(d => GlobalHotkeys.KeyOf(d, shortcuts) != GlobalHotkeys.KeyOf(d, last));
  }

  /// <summary>다른 프로그램이 쓰는 키도 받도록 강제 우선 훅을 건다. 걸지 못하면 다시 시도하지 않는다.</summary>
  bool Forced() {
    if (!WantForced) {
      _force?.Dispose();
      _force = null;
      return false;
    }
    _force ??= new(id => _dispatcher.BeginInvoke(() => _onKey(id)));
    if (_force.Active)
      return true;
    CrashGuard.Note("hotkeys", "강제 우선 훅을 걸지 못해 다른 프로그램이 쓰는 키는 받지 못합니다");
    _force.Dispose();
    _force = null;
    // After one failure the hook is never tried again for the life of this relay.
    _forceBroken = true;
    return false;
  }

  bool WantForced => (_forced?.Invoke() ?? false) && !_forceBroken;

  /// <summary>단축키를 모두 푼다. dropHook 이 false 면 훅은 남기고 지켜볼 키만 비운다.</summary>
  void Unregister(bool dropHook = true) {
    _registered = false;
    if (dropHook) {
      _force?.Dispose();
      _force = null;
    } else
      _force?.Set(Array.Empty<(HotkeyBinding, string)>());
    if (_window == null)
      return;
    GlobalHotkeys.Unregister(_window.Handle);
    ShotHotkeys.Unregister(_window.Handle);
  }

  /// <summary>
  /// 되지 않으면 이전 표로 되돌리고 어느 것이 쓰였는지 Failed 에 남긴다 — 걸어 둔 것과 믿는 것이 갈라지지 않게 한다.
  /// </summary>
  bool Apply(IReadOnlyDictionary<string, string> shortcuts, bool revert = true) {
    if (Register(shortcuts)) {
      // The table is copied, so later edits to the caller's dictionary cannot change what counts
      // as applied.
      _applied = new Dictionary<string, string>(shortcuts);
      Failed = null;
      return true;
    }
    Failed = GlobalHotkeys.LastFailed;
    // The revert result is ignored; _applied stays at the last table that worked.
    if (revert && _applied is { } last)
      Register(last);
    return false;
  }

  /// <summary>이 프로세스에서 표를 건다. 멈춘 상태면 다시 푼다.</summary>
  bool TryApplyHere(IReadOnlyDictionary<string, string> shortcuts) {
    var ok = Apply(shortcuts);
    // While paused, the table is still tried so conflicts are reported, then released again.
    if (_paused)
      Unregister();
    return ok;
  }

  /// <summary>
  /// 키 주인이면 여기서 걸고, 아니면 키 주인에게 걸어 보라고 묻는다.
  /// </summary>
  public async Task<(bool Ok, string Why)> TryApplyAsync(IReadOnlyDictionary<string, string> shortcuts) {
    if (IsOwner)
      return TryApplyHere(shortcuts) ? (true, "") : (false, Refused(Failed));
    var table = new Dictionary<string, string>(shortcuts);
    // AskOwner blocks for up to AskTimeoutMs, so it runs off the UI thread.
    var answer = await Task.Run(() => AskOwner(table)).ConfigureAwait(true);
    return answer switch {
      null => (true, ""),
      { Action: "ok" } => (true, ""),
      { Action: "fail" } => (false, Refused(answer.Note)),
      _ => (false, "단축키를 맡은 EVRARO 도구가 답하지 않아 저장하지 않았습니다 · 잠시 뒤 다시 저장하세요."),
    };
  }

  static string Refused(string? key) => "다른 프로그램이 쓰고 있는 전역 단축키라 저장하지 않았습니다" + (string.IsNullOrEmpty(key) ? "" : " · " + key) + " · 녹화 단축키는 그대로 듣습니다.";

  static ToolMessage? AskOwner(Dictionary<string, string> table) => AskOwner(new ToolMessage("hotkeys", action: "try", note: JsonSerializer.Serialize(table)));

  /// <summary>키 주인에게 묻고, 따로 연 답 채널에서 답을 받는다.</summary>
  static ToolMessage? AskOwner(ToolMessage question) {
    // Each question gets its own reply pipe, named with pid and guid, so questions asked at the
    // same time cannot read each other's answers.
    var channel = $"EVRARO.hotkeys-reply{ToolScope.Suffix}.{ToolClient.SessionId}.{Environment.ProcessId}.{Guid.NewGuid():N}";
    using var reply = new NamedPipeServerStream(channel, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    using var timeout = new CancellationTokenSource(AskTimeoutMs);
    // The reply pipe is already waiting before the question is sent, so the owner's reply cannot
    // arrive before it exists.
    var accepted = reply.WaitForConnectionAsync(timeout.Token);
    if (!ToolClient.Send(HotkeyOwnerSlot.PipeName, question with { Path = channel }, Math.Min(1500, AskTimeoutMs)))
      return null;
    try {
      accepted.GetAwaiter().GetResult();
      using var read = new StreamReader(reply, new UTF8Encoding(false));
      // A missing or unreadable line reads as "timeout". Only a failed send returns null.
      return read.ReadLineAsync(timeout.Token).AsTask().GetAwaiter().GetResult() is { } line && ToolMessage.TryParse(line, out var answer)
        ? answer
        : new("hotkeys", action: "timeout");
    } catch (Exception exception) when (exception is OperationCanceledException or IOException) {
      return new("hotkeys", action: "timeout");
    }
  }

  /// <summary>등록을 시도한 횟수.</summary>
  public int Registrations { get; private set; }

  public bool IsPaused => _paused;

  /// <summary>단축키를 멈추거나 다시 건다. 키 주인이 아니면 주인에게 보낸다.</summary>
  public void Pause(bool paused) {
    if (!IsOwner) {
      QueuePause(paused);
      return;
    }
    _paused = paused;
    if (paused)
      Unregister();
    else
      Apply(_shortcuts());
  }

  /// <summary>
  /// 가장 새 값만 키 주인에게 보낸다. `Note` 에 `보낸 이:번호` 를 붙여 늦게 도착한 옛 기별을 주인이 가릴 수 있게 한다.
  /// </summary>
  void QueuePause(bool paused) {
    lock (_pauseGate) {
      _wantPaused = paused;
      // Only one sender runs at a time. A newer value overwrites _wantPaused, and the running loop
      // picks it up.
      if (_sendingPause)
        return;
      _sendingPause = true;
    }
    _ = Task.Run(() => {
      while (true) {
        bool want;
        long id;
        lock (_pauseGate) {
          if (_wantPaused == _sentPaused || _wantPaused is not { } value) {
            _sendingPause = false;
            break;
          }
          want = value;
          // The number rises with every send, so the owner can drop older ones in Stale.
          id = ++_pauseSeq;
        }
        var sent = ToolClient.Send(HotkeyOwnerSlot.PipeName, new("hotkeys", action: want ? "pause" : "resume", note: $"{Environment.ProcessId}:{id}"), 1500);
        lock (_pauseGate) {
          // After a failed send, _sentPaused stays as it was, so a later QueuePause sends the
          // value again.
          if (!sent) {
            _sendingPause = false;
            break;
          }
          _sentPaused = want;
        }
      }
    });
  }

  /// <summary>키 주인이면 바뀐 표를 다시 건다.</summary>
  public void Reload() {
    if (!IsOwner || _paused)
      return;
    var shortcuts = _shortcuts();
    // 표와 원하는 갈무리 훅 상태가 모두 같으면 등록을 다시 하지 않는다.
    if (_registered && _applied is { } last && Same(shortcuts, last) && _forcedWanted == WantForced)
      return;
    if (!Apply(shortcuts, revert: true))
      CrashGuard.Note("hotkeys", "단축키를 다시 걸지 못해 마지막으로 걸린 표로 되돌렸습니다 · " + Failed);
  }

  static bool Same(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b) => a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var v) && v == pair.Value);

  void OnOwnerMessage(ToolMessage message) {
    if (message.Cmd != "hotkeys")
      return;
    switch (message.Action) {
      case "reload":
        Reload();
        break;
      case "pause" or "resume":
        if (Stale(message.Note))
          break; // 창을 자주 여닫아 기별이 겹치면 늦게 도착한 옛 값이 새 값을 되돌리지 않게 한다.
        _paused = message.Action == "pause";
        if (_paused)
          Unregister();
        else
          Apply(_shortcuts());
        break;
      case "try":
        OnTry(message);
        break;
      case "yield":
        OnYield(message);
        break;
    }
  }

  /// <summary>보낸 이별로 가장 새 기별 번호를 기억해, 그보다 오래된 기별이면 참. 번호가 없으면 거짓.</summary>
  bool Stale(string? note) {
    // The note is "source:number". For example, "1234:7" followed by "1234:5" makes the second
    // stale. A note without this shape is always applied.
    if (note?.Split(':') is not [var source, var text] || !long.TryParse(text, out var id))
      return false;
    // An equal number also counts as stale, so a duplicate is dropped.
    if (_pauseSeen.TryGetValue(source, out var seen) && seen >= id)
      return true;
    _pauseSeen[source] = id;
    return false;
  }

  void OnTry(ToolMessage message) {
    Dictionary<string, string>? table = null;
    try {
      // Malformed JSON, or JSON that reads as null, leaves table null and gets a "fail" answer.
      table = JsonSerializer.Deserialize<Dictionary<string, string>>(message.Note ?? "");
    } catch (JsonException) {
    }
    var ok = table != null && TryApplyHere(table);
    var reply = new ToolMessage("hotkeys", action: ok ? "ok" : "fail", note: ok ? null : table == null ? "읽을 수 없는 표" : Failed);
    if (message.Path is { Length: > 0 } pipe)
      _ = Task.Run(() => ToolClient.Send(pipe, reply, 1500));
  }

  public void Dispose() {
    if (_disposed)
      return;
    _disposed = true;
    // Listening stops first, so no new message is read during teardown.
    _pipe?.Dispose();
    Unregister();
    _force?.Dispose();
    _force = null;
    _window?.Dispose();
    _window = null;
    _waitingOn?.Dispose();
    // The slot is cleared only if it still names this process. I/O errors are ignored at shutdown.
    if (IsOwner) {
      try {
        using (HotkeyOwnerSlot.Claim())
          if (HotkeyOwnerSlot.Read().Pid == Environment.ProcessId)
            HotkeyOwnerSlot.Write(0, "");
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      }
    }
    IsOwner = false;
    if (Current == this)
      Current = null;
  }
}
