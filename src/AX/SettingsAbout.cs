/*
 * Builds the settings about details for a tool: For looks the lowercased id up in ToolTable and
 * titles it "Label · Name", or just "AX" when unlisted, and Default is computed once for
 * CrashGuard.Tool.
 */
namespace AX;

public sealed record SettingsAbout(string Title, string Group, bool ShowCommit, string Author)
{
    public static SettingsAbout For(string tool)
    {
        var own = ToolTable.Find(tool.ToLowerInvariant());
        return own is null
            ? new SettingsAbout("AX", "AX", true, "Dana Park")
            : new SettingsAbout(own.Label + " · " + own.Name, "AX", true, "Dana Park");
    }

    public static SettingsAbout Default { get; } = For(CrashGuard.Tool);
}
