using System.IO;
using Velopack;

namespace AX;

/// <summary>
/// axi 의 시작 — Velopack 의 설치 · 업데이트 · 지우기 갈고리를 먼저 돌리고, 꾸러미 점검이면 창 없이 끝내고, 아니면 앱을 띄운다.
/// </summary>
public static class Program
{
    /// <summary>꾸러미 점검 — <c>--check-package 보고파일 [--installed]</c>. 창을 열지 않고 PackageFilesCheck 의 종료 코드로 끝난다.</summary>
    public const string CheckOption = "--check-package";
    public const string InstalledFlag = "--installed";

    [STAThread]
    public static int Main(string[] args)
    {
        // 받아 둔 업데이트는 시작할 때 저절로 깔지 않는다 — 언제 깔지는 사용자가 고른다(AppUpdate · 업데이트 창)
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnAfterInstallFastCallback(_ =>
            {
                AxPackage.Record();
                AppShortcuts.Ensure();
            })
            .OnAfterUpdateFastCallback(_ =>
            {
                AxPackage.Record();
                AxdRescue.FromBackup();
                AppShortcuts.RepairAfterUpdate();
            })
            .OnBeforeUninstallFastCallback(_ =>
            {
                AppLeftovers.Clean();
                AppShortcuts.Remove();
            })
            .OnRestarted(_ => AppUpdate.Finished())
            .Run();
        // The package check returns here, so it never starts the app.
        if (SelfCheck(args) is { } code) return code;
        AxPackage.Record();
        return App.Start(args);
    }

    /// <summary>꾸러미 점검을 고른 명령줄이면 그 종료 코드, 아니면 null.</summary>
    internal static int? SelfCheck(string[] args)
    {
        var at = Array.IndexOf(args, CheckOption);
        if (at < 0) return null;
        // The option with no report file after it exits with 1.
        if (at + 1 >= args.Length) return 1;
        // Only the first "--check-package" counts, but "--installed" may appear anywhere. The
        // report path resolves against the current directory.
        return PackageFilesCheck.Run(Path.GetFullPath(args[at + 1]), args.Contains(InstalledFlag));
    }
}
