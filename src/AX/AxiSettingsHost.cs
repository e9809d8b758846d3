using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace AX;

/// <summary>axi 의 설정 창 주인 — 단축키 · 저장 폴더 · 파일 이름은 공용 설정(common.json), 녹화 선택은 녹화기 설정(axc.json).</summary>
public sealed class AxiSettingsHost : ISettingsHost
{
    readonly MainWindow _window;

    public AxiSettingsHost(MainWindow window) => _window = window;

    public CommonSettings? Common => _window.Common;

    public event EventHandler? RecordingChanged;

    /// <summary>다른 도구가 녹화를 시작하거나 끝냈다.</summary>
    internal void OnRecordingChanged() => RecordingChanged?.Invoke(this, EventArgs.Empty);

    public string ShortcutFor(string id) => _window.Common.ShortcutFor(id);

    /// <summary>단축키 주인이 먼저 걸어 본 뒤에 적는다 — 걸지 못한 표는 적지 않는다.</summary>
    public async Task<(bool Ok, string Why)> SaveShortcutsAsync(IReadOnlyDictionary<string, string> shortcuts)
    {
        // The hotkey owner tries the table first, so a table it cannot register is never written
        // to common.json.
        var (ok, why) = await _window.Relay.TryApplyAsync(shortcuts);
        if (!ok) return (false, why);
        try { _window.Common.SetShortcuts(shortcuts); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // The relay already holds the new table when the write fails, so it is reloaded rather
            // than left running keys that are not on file.
            _window.Relay.Reload();
            return (false, ex.Message);
        }
        return (true, "");
    }

    /// <summary>
    /// Hotkeys stay paused for as long as the editor reports editing.
    /// </summary>
    public void SetHotkeyEditing(bool editing) => _window.Relay.Pause(editing);

    public string OutputDirectory => _window.Common.OutputDirectory;

    public string FilePrefix => _window.Common.FilePrefix;

    /// <summary>적지 못했으면 그 까닭, 적었으면 null.</summary>
    public string? SetFilePrefix(string value)
    {
        try { _window.Common.SetFilePrefix(value); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return ex.Message; }
        return null;
    }

    public void OpenFolder()
    {
        // Reveal returns a message only when it fails; that message goes to the user.
        if (ShellReveal.Reveal([OutputDirectory]) is { } problem) _window.Say(problem);
    }

    public string? ChooseOutputFolder(Window owner)
    {
        var dialog = new OpenFolderDialog { Title = "녹화 저장 폴더", InitialDirectory = OutputDirectory };
        // Cancel and a successful save both return null; only a refused folder returns text.
        if (dialog.ShowDialog(owner) != true) return null;
        try { _window.Common.SetOutputDirectory(dialog.FolderName); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return $"그 폴더에는 쓸 수 없습니다 · {ex.Message}"; }
        return null;
    }

    /// <summary>녹화기(axc)도 axc.json 을 적으니 쓸 때마다 새로 읽는다.</summary>
    static RecorderSettings Recorder => new();

    /// <summary>
    /// Each property builds its own RecorderSettings, so two reads in a row can see different
    /// contents if axc writes in between.
    /// </summary>
    public RecordingOptions SavedRecording => Recorder.Recording;

    public void SaveRecording(RecordingOptions value) => Recorder.SetRecording(value);

    public bool CaptureCursor => Recorder.CaptureCursor;

    public void SetCaptureCursor(bool enabled) => Recorder.SetCaptureCursor(enabled);

    public void RestoreNvidiaDefaults() => Recorder.RestoreNvidiaDefaults();

    /// <summary>주 모니터의 픽셀 크기.</summary>
    public ScreenRegion CaptureRegion => System.Windows.Forms.Screen.PrimaryScreen?.Bounds is { } screen
        ? new ScreenRegion(screen.Width, screen.Height)
        : new ScreenRegion((int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight);

    public bool IsRecording => ToolState.IsRecording;

    public bool IsBusy => AppBusy.Any;

    public bool IsClosing => _window.IsClosing;

    public IReadOnlyCollection<SettingsPage> Pages => [SettingsPage.Shortcuts, SettingsPage.Tool, SettingsPage.Storage, SettingsPage.Recording, SettingsPage.Devices, SettingsPage.Thumbs, SettingsPage.About];

    public string ToolPageTitle => "캡처";

    /// <summary>axi 의 페이지 — 캡처 폴더와 그 폴더를 바꾸는 단추. 바꾸면 탐색기의 나무를 새 폴더로 다시 세운다.</summary>
    public FrameworkElement? BuildToolPage()
    {
        // These blocks are captured by the click handler and updated in place. The page is not
        // rebuilt.
        var folder = new TextBlock { Text = _window.Common.ShotDirectory, TextWrapping = TextWrapping.Wrap };
        var refused = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var choose = new Button { Content = "폴더 바꾸기…", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
        choose.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "캡처 폴더", InitialDirectory = _window.Common.ShotDirectory };
            if (dialog.ShowDialog(Window.GetWindow(choose)) != true) return;
            try { _window.Common.SetShotDirectory(dialog.FolderName); }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                refused.Text = $"그 폴더에는 쓸 수 없습니다 · {ex.Message}";
                return;
            }
            // An earlier refusal is cleared only after a folder is accepted.
            refused.Text = "";
            folder.Text = _window.Common.ShotDirectory;
            // The explorer tree is rebuilt only after the new folder was accepted.
            _window.LoadFolders();
        };
        var head = new TextBlock { Text = "캡처 폴더", FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) };
        return new StackPanel { Children = { head, choose, folder, refused } };
    }
}
