namespace AX;

/// <summary>
/// AX 도구 하나 · id(실행 파일 이름) · 라벨 · 이름 · 그림 · 묶음("side" 는 뒤로) · 받는 파일의 종류(받지 않으면 null).
/// </summary>
public sealed record ToolInfo(string Id, string Label, string Name, string Icon, string Group, IReadOnlyList<string>? Send);
