using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace EVRARO;

/// <summary>EVRARO 의 도구를 여는 바로 가기.</summary>
internal static class AppShortcuts
{
    /// <summary>잠시 잡힌 파일 하나가 바로 가기 전체를 막지 않게 여러 번 다시 건다.</summary>
    private const int SaveAttempts = 8;

    private const int SaveRetryMs = 250;

    /// <summary>입구의 바로 가기 이름.</summary>
    internal static string LinkName => AxPackage.Current.IsBundle ? "EVRARO Tools.lnk" : AxPackage.Current.Title + ".lnk";

    /// <summary>바로 가기가 부를 프로그램.</summary>
    internal static string LauncherExe => AxPackage.Current.IsBundle ? "AXTools.exe" : AxPackage.Current.MainExe;

    /// <summary>실제 바탕화면 대신 쓸 경로.</summary>
    internal static string? DesktopOverride { get; set; }

    /// <summary>실제 시작 메뉴 대신 쓸 경로.</summary>
    internal static string? ProgramsOverride { get; set; }

    /// <summary>데스크톱 — 대신 쓸 경로가 없으면 실제 바탕화면.</summary>
    private static string Desktop => DesktopOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>시작 메뉴(프로그램) — 바로 가기가 제 이름으로 걸리는 곳</summary>
    private static string Programs => ProgramsOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    /// <summary>예전 버전이 여러 도구를 하나로 묶어 걸던 메뉴 폴더 — 올라오면서 치운다.</summary>
    private static string OldMenuFolder => Path.Combine(Programs, "EVRARO");

    /// <summary>지금 올라 있는 EVRARO</summary>
    private static string Root => RootOverride ?? AppUpdate.InstallRoot();

    /// <summary>설치 경로 대신 쓸 경로.</summary>
    internal static string? RootOverride { get; set; }

    /// <summary>바로 가기가 가리킬 입구 프로그램</summary>
    private static string Launcher => Path.Combine(ToolTable.Folder, LauncherExe);

    /// <summary>입구 바로 가기를 거는 곳.</summary>
    private static IEnumerable<string> EntryFolders()
    {
        yield return Programs;
        yield return Desktop;
    }

    /// <summary>각자 제 이름으로 걸었던 시절의 바로 가기 — 어느 메뉴 폴더에 묶였든 올라온 날 치운다(예전 한 개짜리 이름도 함께 치운다).</summary>
    private static IEnumerable<string> OldLinks() =>
        new[] { Desktop, Programs, OldMenuFolder }
            .SelectMany(folder => ToolTable.Own
                .Select(t => t.Label + " " + t.Name + ".lnk")
                .Append("EVRARO.lnk")                   // 예전 한 개짜리 이름
                .Select(name => Path.Combine(folder, name)));

    /// <summary>업데이트 뒤 남은 바로 가기가 예전 것이거나 다른 곳·다른 아이콘을 가리키면 다시 건다. 남아 있는 바로 가기가 없으면 COM 을 부르지 않는다.</summary>
    public static void RepairAfterUpdate()
    {
        var stale = OldLinks().Where(File.Exists).ToList();
        var named = EntryFolders().Select(folder => Path.Combine(folder, LinkName)).Where(File.Exists).ToList();
        if (stale.Count == 0 && named.Count == 0)
            return;

        var shell = Shell();
        try
        {
            if (!(stale.Any(path => PointsHere(shell, path)) || named.Any(path =>
                    !PointsHere(shell, path)
                    || !string.Equals((string)shell.CreateShortcut(path).IconLocation, Launcher + ",0", StringComparison.OrdinalIgnoreCase))))
                return;
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        Ensure();
    }

    /// <summary>입구 바로 가기를 시작 메뉴와 바탕화면에 걸고, 건 곳에서 우리를 가리키는 여벌 바로 가기를 치운다. 같은 이름이라도 다른 곳을 가리키는 바로 가기는 건드리지 않는다.</summary>
    public static void Ensure()
    {
        var launcher = Launcher;
        if (!File.Exists(launcher))
        {
            CrashGuard.Note("update-shortcut", "입구가 없어 바로 가기를 그대로 둡니다 · " + launcher);
            return;
        }
        var shell = Shell();
        try
        {
            var made = new List<string>();
            foreach (var folder in EntryFolders())
            {
                Directory.CreateDirectory(folder);
                var link = Path.Combine(folder, LinkName);
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        var existed = File.Exists(link);
                        if (existed && !PointsHere(shell, link))
                            break;
                        var shortcut = shell.CreateShortcut(link);
                        shortcut.TargetPath = launcher;
                        shortcut.IconLocation = launcher + ",0";
                        shortcut.WorkingDirectory = Path.GetDirectoryName(launcher);
                        shortcut.Description = AxPackage.Current.IsBundle ? "EVRARO Tools · 마지막으로 닫은 도구를 엽니다" : AxPackage.Current.Title;
                        shortcut.Save();
                        ShellNotify.Note(existed ? ShellNotify.UpdateItem : ShellNotify.Create, link);
                        made.Add(folder);
                        break;
                    }
                    catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
                    {
                        if (attempt >= SaveAttempts)
                        {
                            CrashGuard.Log("update-shortcut " + LinkName, ex);
                            break;
                        }
                        Thread.Sleep(SaveRetryMs);
                    }
                }
            }
            var ours = new List<string>();
            if (made.Contains(Desktop)) ours.Add(Desktop);
            if (made.Contains(Programs)) ours.AddRange(new[] { Programs, OldMenuFolder });
            foreach (var folder in ours)
                Sweep(shell, folder, keepEntry: folder != OldMenuFolder);       // 여벌만, 입구 것은 위에서 이미 고쳤다
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        DropEmptyOldMenu();
    }

    /// <summary>우리를 가리키는 바로 가기를 입구 것까지 모두 지운다.</summary>
    public static void Remove()
    {
        var shell = Shell();
        try { foreach (var folder in new[] { Desktop, Programs, OldMenuFolder }) Sweep(shell, folder, keepEntry: false); }
        finally { Marshal.FinalReleaseComObject(shell); }
        DropEmptyOldMenu();
    }

    /// <summary>메뉴 폴더를 훑어 우리를 가리키는 바로 가기를 지운다 — keepEntry 면 입구 이름의 것은 남긴다.</summary>
    private static void Sweep(dynamic shell, string folder, bool keepEntry)
    {
        if (!Directory.Exists(folder))
            return;
        foreach (var path in Directory.GetFiles(folder, "*.lnk"))
        {
            if (keepEntry && string.Equals(Path.GetFileName(path), LinkName, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                if (PointsHere(shell, path))
                {
                    File.Delete(path);
                    ShellNotify.Note(ShellNotify.Delete, path);
                }
            }
            catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
            {
                CrashGuard.Log("update-shortcut-sweep " + Path.GetFileName(path), ex);
            }
        }
    }

    /// <summary>묶음 때 남긴 메뉴 폴더를 비어 있을 때만 치운다.</summary>
    private static void DropEmptyOldMenu()
    {
        try
        {
            if (Directory.Exists(OldMenuFolder) && !Directory.EnumerateFileSystemEntries(OldMenuFolder).Any())
            {
                Directory.Delete(OldMenuFolder);
                ShellNotify.Note(ShellNotify.RemoveDir, OldMenuFolder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashGuard.Log("update-shortcut-menu", ex);
        }
        ShellNotify.Flush();
    }

    private static dynamic Shell() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell 이 없다."))!;

    /// <summary>바로 가기가 지금 올라 있는 EVRARO 안을 가리키는지.</summary>
    private static bool PointsHere(dynamic shell, string path)
    {
        string target = shell.CreateShortcut(path).TargetPath;
        return target.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
