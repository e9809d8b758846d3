using System.IO;
using System.Reflection;

namespace AX;

/// <summary>이 빌드의 판 — 어셈블리의 판 글씨에서 읽는다. "-beta" 가 붙으면 베타, "-dev" 가 붙거나 프로그램 옆에 dev.mode 가 있으면 개발자판.</summary>
public static class BuildInfo
{
    /// <summary>
    /// Falls back from the informational version to the first three parts of the assembly version,
    /// then to "0.0.0".
    /// </summary>
    private static readonly string Informational =
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>판 — 커밋 표시(+…)는 뺀다.</summary>
    public static string Version { get; } = Informational.Split('+')[0];

    /// <summary>빌드한 커밋 — 판 글씨의 + 뒤. 없으면 null.</summary>
    public static string? Commit { get; } = Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : null;

    /// <summary>
    /// Checked on Version, not Informational, so text after '+' can never make a build beta or dev.
    /// Example: "1.2.0-beta+a1b2c3" gives Version "1.2.0-beta" and Commit "a1b2c3".
    /// </summary>
    public static bool IsBeta { get; } = Version.Contains("-beta", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A dev.mode file next to the executable makes any build a developer build.
    /// </summary>
    public static bool IsDev { get; } = Version.Contains("-dev", StringComparison.OrdinalIgnoreCase)
        || File.Exists(Path.Combine(AppContext.BaseDirectory, "dev.mode"));
}
