using System.Windows;

namespace AX;

/// <summary>이 설치의 업데이트.</summary>
public static class AppUpdate
{
    /// <summary>Velopack 이 설치한 곳 — 그 안의 current 에 프로그램이 있다.</summary>
    public static string InstallRoot() => AxPackage.InstallRoot;

    /// <summary>알림 창의 주인이 될 도구 창 — 앞에 있는 창, 없으면 본 창.</summary>
    public static Window? ToolWindow() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible) ?? Application.Current?.MainWindow;
}
