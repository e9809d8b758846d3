namespace EVRARO;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 도구 사이에 파이프로 오가는 기별 하나. 한 줄의 JSON 으로 적고 읽는다.
/// </summary>
public sealed record ToolMessage {
  public ToolMessage(string cmd, string? path = null, string? action = null, string? note = null) {
    Cmd = cmd;
    Path = path;
    Action = action;
    Note = note;
  }

  public string Cmd { get; init; }
  public string? Path { get; init; }
  public string? Action { get; init; }
  public string? Note { get; init; }

  /// <summary>보낸 창의 자리(X Y W H) — 받는 도구가 그 자리에 창을 연다.</summary>
  public string? Frame { get; init; }

  /// <summary>도구 창을 앞으로.</summary>
  public static ToolMessage Activate => new("activate");

  /// <summary>파일을 받는 기별 — 경로는 줄바꿈으로 잇는다.</summary>
  public static ToolMessage Send(IReadOnlyList<string> paths) => new("open", string.Join('\n', paths));

  /// <summary>
  /// Null fields are left out and names are camelCase ("cmd", "path").
  /// </summary>
  static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

  public override string ToString() => JsonSerializer.Serialize(new Line(Cmd, Path, Action, Note, Frame), Options);

  public static bool TryParse(string text, out ToolMessage message) {
    message = null!;
    try {
      // The JSON literal null or a missing or empty cmd is refused, leaving message null.
      if (JsonSerializer.Deserialize<Line>(text, Options) is not { Cmd: { Length: > 0 } cmd } line)
        return false;
      message = new ToolMessage(cmd, line.Path, line.Action, line.Note) { Frame = line.Frame };
      return true;
    } catch (JsonException) {
      return false;
    }
  }

  /// <summary>
  /// Line carries Frame, which is set outside the constructor. Cmd is nullable here so that a
  /// missing cmd can be detected.
  /// </summary>
  sealed record Line(string? Cmd, string? Path, string? Action, string? Note, string? Frame);
}
