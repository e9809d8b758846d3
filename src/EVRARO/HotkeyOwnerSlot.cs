namespace EVRARO;

using System.IO;

/// <summary>
/// 전역 단축키를 쥔 프로세스(pid 와 도구)를 적어 두는 자리. 읽기·쓰기는 Claim 이 잡은 이름 있는 뮤텍스 안에서만 한다.
/// </summary>
public static class HotkeyOwnerSlot {
  /// <summary>키 주인이 기별을 듣는 파이프.</summary>
  public static string PipeName => $"EVRARO.hotkeys{ToolScope.Suffix}.{ToolClient.SessionId}";

  /// <summary>자리를 적는 파일 — 설치마다 하나, 지울 때 함께 치우는 busy 폴더에.</summary>
  static string FilePath { get; } = Path.Combine(SettingsFolder.Default, "busy", $"hotkeys-owner{AxPackage.Suffix}.txt");

  /// <summary>자리를 읽고 쓰는 동안 다른 도구를 막는다.</summary>
  public static IDisposable Claim() {
    // The Local\ namespace limits the lock to this session, which matches the session-scoped pipe
    // name.
    var mutex = new Mutex(false, $@"Local\EVRARO.hotkeys{ToolScope.Suffix}");
    try {
      // This waits with no timeout, so the caller blocks until the current holder disposes its
      // claim.
      mutex.WaitOne();
    } catch (AbandonedMutexException) {
      // 주인이 뮤텍스를 쥔 채 죽었다 — 이제 이 프로세스의 것이다.
    }
    return new Held(mutex);
  }

  /// <summary>자리의 주인. 비었으면 (0, "").</summary>
  public static (int Pid, string Tool) Read() {
    try {
      // The text is "pid tool", split into at most two parts. A missing file, an empty file or a
      // bad pid all read as (0, "").
      var parts = File.Exists(FilePath) ? File.ReadAllText(FilePath).Split(' ', 2, StringSplitOptions.TrimEntries) : [];
      return parts.Length == 2 && int.TryParse(parts[0], out var pid) && pid > 0 ? (pid, parts[1]) : (0, "");
    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
      return (0, "");
    }
  }

  /// <summary>자리를 적는다. pid 0 은 비우기.</summary>
  public static void Write(int pid, string tool) {
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    File.WriteAllText(FilePath, pid == 0 ? "" : $"{pid} {tool}");
  }

  sealed class Held(Mutex mutex) : IDisposable {
    public void Dispose() {
      // ReleaseMutex must run on the thread that called WaitOne, or it throws.
      mutex.ReleaseMutex();
      mutex.Dispose();
    }
  }
}
