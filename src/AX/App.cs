using System.IO;
using System.Windows;

namespace AX;

/// <summary>axi 의 WPF 앱 — 테마를 얹고, 문제 보고와 스모크 시험을 건 뒤 본 창을 띄운다.</summary>
public sealed class App : Application
{
    App()
    {
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/axi;component/AX/Theme.xaml") });
    }

    /// <summary>앱을 돌리고 끝난 코드를 돌려준다. 명령줄에 든 파일(스모크 보고파일은 빼고)은 본 창에 건넨다.</summary>
    internal static int Start(string[] args)
    {
        var app = new App();
        var shown = false;
        try
        {
            ProblemReporter.Install(app);
            StartupSmoke.Install(app);
            ShotSnipper.Prewarm();
            var window = new MainWindow(args.Where((arg, i) => File.Exists(arg) && (i == 0 || args[i - 1] != "--smoke")).Select(Path.GetFullPath).ToList());
            app.MainWindow = window;
            window.Show();
            shown = true;
            ProblemReporter.CheckInBackground();
            AppUpdate.Refresh();
        }
        catch (Exception ex)
        {
            CrashGuard.Log("startup", ex);
            ProblemReporter.StartupFailed(ex, running: shown);
            if (!shown) return 1;
        }
        return app.Run();
    }
}
