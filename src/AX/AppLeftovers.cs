using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AX;

/// <summary>Moves leftovers out of the install folder before Velopack sees it — all files, so a killed process or a file still held
/// leaves nothing behind; the rest is cleared by the helper.</summary>
internal static class AppLeftovers
{
    private static readonly string[] Files = ["common.json", "axi.json", "axc.json", "axe.json", "axp.json", "update.json",
        "update-unfinished.txt", "axi-tray-after-update", "update-later.txt", "axi-auto-update.txt"];
    private static readonly string[] Folders = ["logs", "thumbs", "reports", "busy", "axp-waves", "mpv-cache", "AXD", "installs"];
    private static readonly string[] Patterns = ["*.json.bad", "*.json.*.tmp", "axb-v*.ico", "update-unfinished.*.txt", "axi-tray-after-update.*", "update-later.*.txt", "axi-auto-update.*.txt"];
    /// <summary>Each tool's working files, moved out when only some tools are uninstalled.</summary>
    private static readonly Dictionary<string, string[]> ToolFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["axi"] = ["axi.json"],
        ["axc"] = ["axc.json"],
        ["axe"] = ["axe.json"],
        ["axp"] = ["axp.json", "axp-waves", "mpv-cache"],
        ["axd"] = ["AXD"],
    };
    private const string BoardProgId = "AX.Board";
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static void Clean()
    {
        // Move leftovers out before Velopack wipes the install folder (which would otherwise delete the data in place).
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AX");
        var others = AxPackage.OtherInstalls();
        var tools = AxPackage.ToolsToClean(others);
        if (others.Count == 0 || tools.Contains("axi", StringComparer.OrdinalIgnoreCase)) RemoveFileType();
        if (!Directory.Exists(home)) return;
        if (others.Count == 0 || tools.Contains("axd", StringComparer.OrdinalIgnoreCase)) AxdServer.CloseWindow();
        var bin = Path.Combine(Path.GetTempPath(), "AX-uninstall-" + Guid.NewGuid().ToString("N")[..8]);
        if (others.Count == 0) CleanHome(home, bin);
        else CleanTools(home, bin, tools);
        CleanTemp(bin, others.Count == 0);
    }

    /// <summary>Moves only the uninstalled tools' working files (and this install's update markers) out of the home
    /// folder, so the other installs keep theirs. axd's server.port lives in AXD/ next to its data, so moving that
    /// folder removes the port file too.</summary>
    internal static void CleanTools(string home, string bin, IReadOnlyList<string> tools)
    {
        if (!Directory.Exists(home)) return;
        Directory.CreateDirectory(bin);
        var names = tools
            .SelectMany(tool => ToolFiles.TryGetValue(tool, out var files) ? files : Array.Empty<string>())
            .SelectMany(name => name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? new[] { name, name + ".bak", name + ".tmp" } : new[] { name })
            .Append("update-unfinished" + AxPackage.Suffix + ".txt")
            .Append("axi-tray-after-update" + AxPackage.Suffix)
            .Append("update-later" + AxPackage.Suffix + ".txt")
            .Append("axi-auto-update" + AxPackage.Suffix + ".txt")
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var path = Path.Combine(home, name);
            try
            {
                if (File.Exists(path)) File.Move(path, Path.Combine(bin, name));
                else if (Directory.Exists(path)) Directory.Move(path, Path.Combine(bin, name));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { CrashGuard.Log("uninstall-move", ex); }
        }
    }

    /// <summary>Moves all known working files, leftovers and folders out, retrying briefly while a file is still held,
    /// then removes the home folder once it is empty.</summary>
    internal static void CleanHome(string home, string bin)
    {
        if (!Directory.Exists(home)) return;
        Directory.CreateDirectory(bin);
        var names = Files.SelectMany(name => new[] { name, name + ".bak", name + ".tmp" })
            .Concat(Patterns.SelectMany(pattern => Directory.GetFiles(home, pattern)).Select(Path.GetFileName).OfType<string>())
            .Concat(Folders)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var path = Path.Combine(home, name);
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Move(path, Path.Combine(bin, name));
                    else if (Directory.Exists(path)) Directory.Move(path, Path.Combine(bin, name));
                    break;
                }
                catch (IOException) when (attempt < 9) { Thread.Sleep(300); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { CrashGuard.Log("uninstall-move", ex); break; }
            }
        }
        if (!Directory.EnumerateFileSystemEntries(home).Any())
        {
            try { Directory.Delete(home); }
            catch (Exception) { }
        }
    }

    private static void CleanTemp(string bin, bool last = true)
    {
        try
        {
            var temp = Path.Combine(Path.GetTempPath(), "AX");
            if (last && Directory.Exists(temp)) Directory.Move(temp, Path.Combine(bin, "temp"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { CrashGuard.Log("uninstall-temp", ex); }
        // The helper waits for this process to exit, deletes the moved leftovers, then this install's Velopack log
        // (and the shared log folder when no other install writes there).
        var velopack = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "velopack");
        var own = "velopack_" + AxPackage.Current.PackId;
        var otherLogs = Directory.Exists(velopack) && Directory.GetFiles(velopack, "velopack_*.log")
            .Any(f => !Path.GetFileName(f).StartsWith(own + ".", StringComparison.OrdinalIgnoreCase));
        var logs = " & ping -n 6 127.0.0.1 >nul & del /q \"" + Path.Combine(velopack, own + ".log") + "\""
            + (otherLogs ? "" : $" & del /q \"{Path.Combine(velopack, "velopack.log")}\" & rmdir \"{velopack}\"");
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + bin + "\"" + logs)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process.Start(start)?.Dispose();
    }

    private static void RemoveFileType()
    {
        try
        {
            using var classes = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
            if (classes is null) return;
            var changed = false;
            using (var ext = classes.OpenSubKey(".axb"))
                if (ext?.GetValue(null) as string == BoardProgId) { ext.Dispose(); classes.DeleteSubKeyTree(".axb", throwOnMissingSubKey: false); changed = true; }
            using (var progId = classes.OpenSubKey(BoardProgId))
                if (progId is not null) { progId.Dispose(); classes.DeleteSubKeyTree(BoardProgId, throwOnMissingSubKey: false); changed = true; }
            if (changed) SHChangeNotify(ShellNotify.AssocChanged, 0, 0, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { CrashGuard.Log("uninstall-filetype", ex); /* registry failure should not block uninstall */ }
    }
}
