using System.IO;
using System.Windows;
using Velopack;

namespace AX;

/// <summary>
/// 이 설치의 업데이트 — 프로그램 옆 update-feed.txt 가 가리키는 Velopack 피드에서 새 판을 찾아 받아 두고, 사용자가 고르면 설치한다.
/// 설치판이 아니면(피드가 없거나 Velopack 이 설치하지 않았으면) Idle.
/// </summary>
public static class AppUpdate
{
    static readonly object Gate = new();
    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);
    static UpdateStatus _status = new(UpdateStage.Idle, BuildInfo.Version);
    static UpdateManager? _manager;
    static UpdateInfo? _ready;
    static DateTime _checkedAt = DateTime.MinValue;

    public static event Action? StatusChanged;

    public static UpdateStatus Status { get { lock (Gate) return _status; } }

    /// <summary>Velopack 이 설치한 곳 — 그 안의 current 에 프로그램이 있다.</summary>
    public static string InstallRoot() => AxPackage.InstallRoot;

    /// <summary>알림 창의 주인이 될 도구 창 — 앞에 있는 창, 없으면 본 창.</summary>
    public static Window? ToolWindow() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible) ?? Application.Current?.MainWindow;

    /// <summary>사용자가 「나중에」를 고른 판 — 그 판의 알림은 숨쉬지 않는다.</summary>
    internal static string LaterPath { get; set; } = Path.Combine(SettingsFolder.Default, $"update-later{AxPackage.Suffix}.txt");

    static string UnfinishedPath => Path.Combine(SettingsFolder.Default, $"update-unfinished{AxPackage.Suffix}.txt");

    static string Feed()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "update-feed.txt");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    static void Set(UpdateStatus status)
    {
        lock (Gate) _status = status;
        var handler = StatusChanged;
        if (handler != null) OnUi(handler);
    }

    // 받는 쪽(UpdateIndicator, UpdateButton)은 창을 만지므로 앱의 UI 스레드에서 알린다
    static void OnUi(Action handler)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) handler();
        else dispatcher.BeginInvoke(handler);
    }

    /// <summary>새 판을 찾고, 있으면 받아 둔다. 찾는 중이거나 받아 둔 뒤, 또는 최근에 찾았으면 다시 찾지 않는다.</summary>
    public static void Refresh()
    {
        lock (Gate)
        {
            if (_status.Stage is UpdateStage.Checking or UpdateStage.Downloading or UpdateStage.Ready) return;
            if (_status.Stage == UpdateStage.Latest && DateTime.UtcNow - _checkedAt < CheckEvery) return;
            if (_manager == null)
            {
                var feed = Feed();
                if (feed.Length == 0) return;
                try
                {
                    var manager = new UpdateManager(feed);
                    if (!manager.IsInstalled) return;
                    _manager = manager;
                }
                catch (Exception ex)
                {
                    CrashGuard.Log("update-feed", ex);
                    return;
                }
            }
            _checkedAt = DateTime.UtcNow;
            _status = _status with { Stage = UpdateStage.Checking, Current = _manager.CurrentVersion?.ToString() ?? BuildInfo.Version, Problem = null };
        }
        StatusChanged?.Invoke();
        _ = Task.Run(CheckAsync);
    }

    static async Task CheckAsync()
    {
        var current = Status.Current;
        try
        {
            var found = await _manager!.CheckForUpdatesAsync().ConfigureAwait(false);
            if (found == null)
            {
                Set(new UpdateStatus(UpdateStage.Latest, current));
                return;
            }
            var target = found.TargetFullRelease.Version.ToString();
            var notes = found.TargetFullRelease.NotesMarkdown;
            Set(new UpdateStatus(UpdateStage.Downloading, current, target, 0, null, notes));
            await _manager.DownloadUpdatesAsync(found, percent => Set(new UpdateStatus(UpdateStage.Downloading, current, target, percent, null, notes))).ConfigureAwait(false);
            lock (Gate) _ready = found;
            Set(new UpdateStatus(UpdateStage.Ready, current, target, 100, null, notes));
            ToolSignal.Post(ToolSignalKind.UpdateChanged);
        }
        catch (Exception ex)
        {
            CrashGuard.Log("update-check", ex);
            Set(new UpdateStatus(UpdateStage.Failed, current, Status.Target, 0, ex.Message, Status.Notes));
        }
    }

    /// <summary>그 판에 「나중에」를 골랐나 — 더 새 판이 나오면 다시 알린다.</summary>
    public static bool LaterHolds(string? target)
    {
        if (string.IsNullOrEmpty(target)) return false;
        try { return File.Exists(LaterPath) && File.ReadAllText(LaterPath).Trim() == target; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>그 판은 나중에 — 같은 설치의 다른 도구도 알게 한다.</summary>
    public static void Later(string target)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LaterPath)!);
            File.WriteAllText(LaterPath, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("update-later", ex); }
        StatusChanged?.Invoke();
        ToolSignal.Post(ToolSignalKind.UpdateChanged);
    }

    /// <summary>다른 도구가 보낸 업데이트 기별을 받았으면 참 — 상태를 다시 읽는다.</summary>
    public static bool OnToolSignal(int code, int value)
    {
        if (code != (int)ToolSignalKind.UpdateChanged) return false;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Refresh();
            StatusChanged?.Invoke();
        });
        return true;
    }

    /// <summary>업데이트한 판이 다시 떴다 — Install 이 남긴 표시를 지운다.</summary>
    public static void Finished()
    {
        try { File.Delete(UnfinishedPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("update-finished", ex); }
    }

    /// <summary>받아 둔 판을 설치한다 — 이 도구가 끝나기를 기다려 Velopack 이 바꾸고 다시 띄운다.</summary>
    public static void Install()
    {
        UpdateInfo? ready;
        lock (Gate) ready = _ready;
        if (ready == null || _manager == null) return;
        try
        {
            File.WriteAllText(UnfinishedPath, ready.TargetFullRelease.Version.ToString());
            _manager.WaitExitThenApplyUpdates(ready.TargetFullRelease, silent: false, restart: true);
        }
        catch (Exception ex)
        {
            CrashGuard.Log("update-apply", ex);
            Set(Status with { Stage = UpdateStage.Failed, Problem = ex.Message });
            return;
        }
        Application.Current?.Shutdown();
    }
}
