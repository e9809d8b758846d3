using System.IO;

namespace AX;

/// <summary>AX 도구 표 · 이 설치에 든 도구와 다른 AX 설치에 든 도구를 함께 찾는다.</summary>
public static class ToolTable
{
    /// <summary>
    /// Id is at once the exe name, the process name and the pipe key. Send lists the kinds each
    /// tool accepts, and null accepts nothing.
    /// </summary>
    public static IReadOnlyList<ToolInfo> All { get; } =
    [
        new("axi", "AXI", "이미지", "shot", "main", [ToolSend.Image]),
        new("axc", "AXC", "녹화", "capture", "main", null),
        new("axe", "AXE", "편집", "edit", "main", [ToolSend.Video]),
        new("axp", "AXP", "플레이어", "player", "main", [ToolSend.Video, ToolSend.Sound]),
        new("axd", "AXD", "내려받기", "download", "side", null),
    ];

    /// <summary>이 설치에 든 도구.</summary>
    public static IReadOnlyList<ToolInfo> Own => All.Where(t => AxPackage.Current.Tools.Contains(t.Id, System.StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>도구 프로그램이 놓인 폴더 · 이 프로그램의 폴더.</summary>
    public static string Folder => Path.TrimEndingDirectorySeparator(System.AppContext.BaseDirectory);

    /// <summary>
    /// Matches ignoring case. A null id finds nothing, since no entry has a null Id.
    /// </summary>
    public static ToolInfo? Find(string? id) => All.FirstOrDefault(t => string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Own is rebuilt on each access, so this reflects the current package's tool list.
    /// </summary>
    public static ToolInfo? FindOwn(string? id) => Own.FirstOrDefault(t => string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>열 수 있는 도구인가 · 실행 파일이 이 설치나 다른 AX 설치에 있다.</summary>
    public static bool Available(string id) => Find(id) is { } tool && File.Exists(ExePath(tool));

    /// <summary>도구의 실행 파일 · 이 설치의 도구면 이 폴더, 아니면 그 도구를 가진 다른 설치의 current 폴더.</summary>
    public static string ExePath(ToolInfo tool) =>
        OtherOwner(tool) is { } other ? Path.Combine(other.Root, "current", tool.Id + ".exe") : Path.Combine(Folder, tool.Id + ".exe");

    /// <summary>도구가 기별을 듣는 파이프 · 다른 설치의 도구면 그 설치의 꼬리를 붙인 이름.</summary>
    public static string PipeOf(ToolInfo tool) => ToolClient.PipeOf(tool.Id, OtherOwner(tool)?.InstallSuffix);

    /// <summary>도구를 가진 다른 설치 · 이 설치의 도구거나 어느 설치에도 없으면 null.</summary>
    private static AxPackage? OtherOwner(ToolInfo tool) =>
        File.Exists(Path.Combine(Folder, tool.Id + ".exe")) || FindOwn(tool.Id) is not null
            ? null
            : AxPackage.OtherInstalls().FirstOrDefault(p => p.Tools.Contains(tool.Id, System.StringComparer.OrdinalIgnoreCase));
}
