namespace EVRARO;

using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

/// <summary>도구의 파이프에 기별 한 줄을 보낸다.</summary>
public static class ToolClient {
  /// <summary>이 프로세스의 Windows 세션 — 다른 사용자 세션의 도구와 섞이지 않게 파이프 이름에 붙는다.</summary>
  public static int SessionId { get; } = Process.GetCurrentProcess().SessionId;

  /// <summary>도구가 기별을 듣는 파이프 — suffix 가 없으면 이 설치의 꼬리.</summary>
  public static string PipeOf(string toolId, string? suffix = null) => $"EVRARO.{toolId.ToLowerInvariant()}{suffix ?? ToolScope.Suffix}.{SessionId}";

  /// <summary>보냈으면 참 — 듣는 쪽이 없거나 시간 안에 닿지 않으면 거짓.</summary>
  public static bool Send(string pipe, ToolMessage message, int timeoutMs) {
    try {
      using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
      // Throws TimeoutException when no server accepts within timeoutMs; that case returns false.
      client.Connect(timeoutMs);
      // UTF-8 with no BOM and one trailing newline. JSON escapes the '\n' between paths, so each
      // message stays a single line.
      var bytes = new UTF8Encoding(false).GetBytes(message + "\n");
      client.Write(bytes, 0, bytes.Length);
      client.Flush();
      return true;
    } catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException) {
      return false;
    }
  }

  public static bool SendTo(string toolId, ToolMessage message, int timeoutMs) => Send(PipeOf(toolId), message, timeoutMs);
}
