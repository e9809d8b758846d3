using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AX;

/// <summary>
/// The one settings window, for whatever app is using AX.
///
/// It draws whatever pages and shortcut rows the host offers, so one app's settings never show
/// another app's folder, codec or shortcuts.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly ISettingsHost _host;
    /// <summary>
    /// Shortcut id to the text last entered, including edits not yet saved. Each save works from a
    /// copy of it.
    /// </summary>
    private readonly Dictionary<string, string> _draft = new();
    private bool _loadingThumbs;
    private bool _loadingOptions;
    private bool _ready;
    private bool _saving;
    /// <summary>
    /// The tail of the save chain; every new save waits for it before it runs.
    /// </summary>
    private Task _shortcutSaves = Task.CompletedTask;
    private readonly Dictionary<string, TextBox> _boxes = new();
    /// <summary>
    /// Bumped by each check or read. A result that finishes after a newer one has started is
    /// dropped.
    /// </summary>
    private int _encoderCheckVersion;
    private int _deviceVersion;
    private bool _closed;
    private bool _loadingAutoReport;

    // Typing a volume repeats ValueChanged. Saving on every repeat wrote the file on the UI
    // thread that often; saving once the value has rested writes it once.
    private readonly DispatcherTimer _volumeCommit = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public SettingsWindow(ISettingsHost host)
    {
        _host = host;
        InitializeComponent();

        /*
         * THE PAGES, NOT THE MENU, ARE THE ACCESS RULE. An app is never handed a page naming
         * a feature it was not given; a page the host did not offer is hidden and cannot be
         * shown. The guard in ShowPage is the second lock.
         */
        var pages = host.Pages;
        NavStorage.Visibility = pages.Contains(SettingsPage.Storage) ? Visibility.Visible : Visibility.Collapsed;
        NavRecording.Visibility = pages.Contains(SettingsPage.Recording) ? Visibility.Visible : Visibility.Collapsed;
        NavDevices.Visibility = pages.Contains(SettingsPage.Devices) ? Visibility.Visible : Visibility.Collapsed;
        NavAbout.Visibility = pages.Contains(SettingsPage.About) ? Visibility.Visible : Visibility.Collapsed;
        // Thumbs also needs common settings, because every thumbnail action goes through them.
        NavThumbs.Visibility = pages.Contains(SettingsPage.Thumbs) && host.Common != null ? Visibility.Visible : Visibility.Collapsed;
        NavTool.Visibility = pages.Contains(SettingsPage.Tool) ? Visibility.Visible : Visibility.Collapsed;
        if (pages.Contains(SettingsPage.Tool))
        {
            NavTool.Content = ToolPageTitle.Text = host.ToolPageTitle;
            ToolPageBody.Content = host.BuildToolPage();
        }

        CodecChoice.ItemsSource = EncodingProfile.Codecs;
        CodecChoice.DisplayMemberPath = nameof(VideoCodec.Label);

        // Rows are built first because LoadShortcuts fills only the boxes already recorded in
        // _boxes.
        BuildShortcutRows();
        LoadShortcuts();
        LoadStorage();
        LoadRecording();

        // Say here what takes precedence, instead of letting a refusal look like AX:
        // Print Screen is usually Windows', and Windows keeps it.
        var clash = ShotHotkeys.Problem;
        if (clash != null)
        {
            Status(clash, true);
        }

        _host.RecordingChanged += OnOwnerRecordingChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            _host.RecordingChanged -= OnOwnerRecordingChanged;
        };

        // A volume still waiting on the timer is written when the window closes instead of being
        // lost.
        _volumeCommit.Tick += (_, _) => CommitVolume();
        Closed += (_, _) => CommitVolume();

        // Set last, so the control events raised while the constructor fills the controls save
        // nothing.
        _ready = true;

        // Capture cannot outlive the window.
        Closed += (_, _) => _host.SetHotkeyEditing(false);
    }

    // -------------------------------------------------------------- Shortcuts

    /// <summary>Draws the host's own shortcut rows, under a heading for each group.</summary>
    private void BuildShortcutRows()
    {
        string? group = null;
        foreach (var definition in _host.ShortcutRows)
        {
            // A heading is added whenever the group differs from the row before, so a group whose
            // rows are not adjacent gets two headings.
            if (definition.Group != group)
            {
                group = definition.Group;
                ShortcutList.Items.Add(new TextBlock { Text = group, Style = (Style)FindResource("GroupHead") });
            }
            ShortcutList.Items.Add(BuildRow(definition));
        }
    }

    private UIElement BuildRow(ShortcutDef definition)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = definition.Label,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextBrush")
        };
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        // A GLOBAL SHORTCUT IS HEARD WHENEVER ANOTHER PROGRAM HAS THE KEYBOARD. A row that can
        // go global says so; one that cannot has no badge and no claim to be global.
        if (definition.Scope == ShortcutScope.Global)
        {
            var badge = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "다른 프로그램을 보고 있을 때도 듣습니다. F 키 · PrtSc 이거나 Ctrl·Alt·Shift 조합이라야 합니다."
            };
            badge.Child = new TextBlock { Text = "전역", FontSize = 10, Foreground = Brushes.Gray };
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);
        }

        // The box shows what has been pressed. It takes focus on a click, and from then on
        // reads nothing typed — including Ctrl+S, which is Save and must not close the window.
        var box = new TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            TextAlignment = TextAlignment.Center,
            Tag = definition.Id,
            ToolTip = "여기를 누르고 원하는 키를 누르세요."
        };
        box.PreviewKeyDown += OnShortcutKeyDown;
        box.PreviewKeyUp += OnShortcutKeyUp;

        // While a box has focus the host holds its hotkeys off, so the key being chosen is
        // not acted on; leaving the box hands them back.
        box.GotKeyboardFocus += (_, _) =>
        {
            _host.SetHotkeyEditing(true);
            Status("누를 키를 그대로 누르세요.", false);
        };
        box.LostKeyboardFocus += (_, _) => _host.SetHotkeyEditing(false);

        Grid.SetColumn(box, 2);
        grid.Children.Add(box);
        // Only the host's rows get a box; OnResetClick and LoadShortcuts rely on that.
        _boxes[definition.Id] = box;

        var reset = new Button
        {
            Content = "기본값",
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 66,
            Tag = definition.Id,
            ToolTip = definition.Default
        };
        reset.Click += (_, _) =>
        {
            // A default another row already holds is refused, rather than reported as restored.
            var clash = Clashing(definition.Id, definition.Default);
            if (clash != null)
            {
                Status(clash, true);
                return;
            }

            _draft[definition.Id] = definition.Default;
            box.Text = definition.Default;
            SaveDraft($"{definition.Label} · 기본값 {definition.Default}");
        };
        Grid.SetColumn(reset, 3);
        grid.Children.Add(reset);

        return grid;
    }

    /// <summary>Reads every shortcut back from the host into the draft and the boxes.</summary>
    private void LoadShortcuts()
    {
        _draft.Clear();
        foreach (var definition in Shortcuts.All)
        {
            var text = _host.ShortcutFor(definition.Id);
            // The draft covers every known shortcut, not only the host's rows, so Clashing also
            // sees shortcuts that have no row here.
            _draft[definition.Id] = text;
            if (_boxes.TryGetValue(definition.Id, out var box))
            {
                box.Text = text;
            }
        }

        /*
         * Only where the host has common settings at all, and only when one of its rows can be
         * global — a switch for a hotkey nobody registers is a toggle with no effect.
         */
        ForceHotkeysRow.Visibility = _host.Common != null && _host.ShortcutRows.Any(d => d.Scope == ShortcutScope.Global)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // With no common settings the switch shows as on.
        ForceHotkeysCheck.IsChecked = _host.Common?.ForceHotkeys ?? true;
    }

    private void OnForceHotkeysClick(object sender, RoutedEventArgs e)
    {
        var common = _host.Common;
        if (common == null)
        {
            return;
        }
        var wanted = ForceHotkeysCheck.IsChecked == true;
        try
        {
            common.SetForceHotkeys(wanted);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The switch still says what it SAID — an unwritten file cannot be described as
            // one already written.
            ForceHotkeysCheck.IsChecked = !wanted;
            Status($"저장하지 못했습니다 · {ex.Message}", true);
            return;
        }
        // Released or taken back now rather than at the next launch.
        HotkeyRelay.Current?.Reload();
        Status(wanted ? "전역 키 강제 우선 켬 · 다른 프로그램보다 먼저 받습니다" : "전역 키 강제 우선 끔", false);
    }

    private void OnShortcutKeyDown(object sender, KeyEventArgs e)
    {
        // Swallowed whole, pressed or merely held — a box that is not yours must not react.
        e.Handled = true;
        // Marked handled before TakeShortcut runs, so even a refused key never reaches the box or
        // the window.
        TakeShortcut((TextBox)sender, Pressed(e));
    }

    /// <summary>
    /// Print Screen does not reliably reach KeyDown, so it is taken on its way up as well.
    /// One that does arrive on KeyDown is the same key, and taking it twice changes nothing.
    /// </summary>
    private void OnShortcutKeyUp(object sender, KeyEventArgs e)
    {
        if (Pressed(e) != Key.Snapshot)
        {
            return;
        }
        e.Handled = true;
        TakeShortcut((TextBox)sender, Key.Snapshot);
    }

    /// <summary>
    /// The key that was pressed — `Key.System` stands for a key pressed with `Alt`. `ImeProcessedKey`
    /// is substituted when an input method consumed the key, since that is the key the user meant;
    /// plain keys pass through unchanged.
    /// </summary>
    private static Key Pressed(KeyEventArgs e) => e.Key switch
    {
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.System => e.SystemKey,
        _ => e.Key
    };

    private void TakeShortcut(TextBox box, Key key)
    {
        var id = (string)box.Tag;

        // A modifier on its own is half a combination, and what the user did not mean to be
        // saved. The user is still building toward it; nothing is wrong yet.
        if (!ShortcutKey.IsBindable(key))
        {
            return;
        }

        // The modifiers are read as they stand at this key event.
        var chord = new ShortcutKey(Keyboard.Modifiers, key);

        /*
         * A global row takes only a combination that can be registered globally.
         */
        var def = Shortcuts.Find(id);
        if (def is { Scope: ShortcutScope.Global } && !chord.CanBeGlobal)
        {
            Status($"{chord} 은 전역으로 쓸 수 없습니다. F 키 · PrtSc 이거나 Ctrl·Alt·Shift 조합이라야 합니다.", true);
            return;
        }
        var text = chord.ToString();

        /*
         * Another shortcut with the same combination would silently steal it.
         */
        var clash = Clashing(id, text);
        if (clash != null)
        {
            Status(clash, true);
            return;
        }

        /*
         * Holding a key repeats KeyDown; saving only when the value changes.
         */
        if (_draft.TryGetValue(id, out var current) && current == text)
        {
            return;
        }

        _draft[id] = text;
        box.Text = text;
        SaveDraft($"{def?.Label ?? id} · {text}");
    }

    /// <summary>
    /// Names the row that already holds the combination, or null when it is free for this one.
    /// </summary>
    private string? Clashing(string id, string text)
    {
        // Shortcuts.Clash decides whether two ids can collide at all; the same text under ids that
        // do not clash is allowed. When nothing matches, the default pair has a null Key.
        var clash = _draft.FirstOrDefault(pair => pair.Key != id && pair.Value == text && Shortcuts.Clash(pair.Key, id));
        if (clash.Key != null)
        {
            // The host's own row is preferred for the label; a holder found in neither place shows
            // an empty name.
            var holder = _host.ShortcutRows.FirstOrDefault(row => row.Id == clash.Key) ?? Shortcuts.Find(clash.Key);
            return $"{text} 은 '{holder?.Label}' 이 이미 쓰고 있습니다.";
        }
        return null;
    }

    private void SaveDraft(string what)
    {
        // Copied, so an edit made after this point cannot change what this save writes.
        var draft = new Dictionary<string, string>(_draft);

        // CHAINED, not Task.Run: one save at a time, so the last queued draft is the last one
        // written.
        _shortcutSaves = SaveAsync(_shortcutSaves, draft, what);
    }

    private async Task SaveAsync(Task before, Dictionary<string, string> snapshot, string what)
    {
        // A failed earlier save does not stop this one, because its own call already reported the
        // failure.
        try { await before; } catch (Exception) { }
        try
        {
            // Saved from the dictionary CAPTURED before this save was queued, not a copy of
            // `_draft` taken when it finally runs — the wait above is not bounded.
            var (saved, problem) = await _host.SaveShortcutsAsync(snapshot);

            // Refresh the boxes only if what they show is what was saved — an older save must
            // not overwrite an edit made after it.
            var current = _draft.Count == snapshot.Count
                && _draft.All(p => snapshot.TryGetValue(p.Key, out var v) && v == p.Value);

            if (saved)
            {
                if (current)
                {
                    LoadShortcuts();
                }

                // The host may add a note to a save; it follows the message and marks it as a warning.
                Status(problem.Length == 0 ? $"저장했습니다 · {what}" : $"저장했습니다 · {what} · {problem}", problem.Length > 0);
            }
            else
            {
                // Refused and already put back. Reported even when the boxes are not refreshed —
                // a silent no-op reads like AX threw the key away.
                if (current)
                {
                    LoadShortcuts();
                }
                Status(problem, true);
            }
        }
        catch (Exception ex)
        {
            CrashGuard.Log("shortcuts-save", ex);
            Status($"단축키를 저장하지 못했습니다 · {ex.Message}", true);
        }
    }

    internal Task SavingForTest => _shortcutSaves;

    /// <summary>The Save button writes the whole page at once.</summary>
    private void OnSaveClick(object sender, RoutedEventArgs e) => SaveDraft("단축키");

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // The host's own rows — `_boxes` holds a box only for those.
        foreach (var definition in _host.ShortcutRows)
        {
            _draft[definition.Id] = definition.Default;
            // Every host row has a box, because BuildRow registered one for each.
            _boxes[definition.Id].Text = definition.Default;
        }
        SaveDraft("기본값으로 되돌림");
    }

    // --------------------------------------------------------------- Storage

    private void LoadStorage()
    {
        FolderText.Text = _host.OutputDirectory;
        PrefixBox.Text = _host.FilePrefix;

        // Said as what the next file will actually be named.
        var example = $"{_host.FilePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.mp4";
        // Shows the prefix, a dash and the clock time at load as yyyyMMdd-HHmmss, with .mp4,
        // inside the output folder.
        PrefixHint.Text = $"다음 녹화 · {Path.Combine(_host.OutputDirectory, example)}";
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e) => _host.OpenFolder();

    // -------------------------------------------------------------- Thumbs
    //
    // THE THUMBNAIL STORE CAN GROW ON A DRIVE THE USER IS FILLING UP. Like every other storage
    // page it comes with where it lives, how much it uses, a bound and a way to move it.

    private void LoadThumbs()
    {
        var common = _host.Common;
        if (common == null)
        {
            return;
        }
        _loadingThumbs = true;

        ThumbFolderText.Text = common.ThumbDirectory;
        ThumbDefaultButton.IsEnabled = !SameFolder(common.ThumbDirectory, ThumbStore.DefaultFolder);

        // The bound is SHOWN as a few fixed sizes, so a saved value is rounded to the nearest
        // one rather than adding a second scale to keep in step with the XAML.
        var items = ThumbLimitChoice.Items.OfType<ComboBoxItem>().ToList();
        // The distance decides. With items tagged 5 and 10, a saved 8 shows 10, and a tie keeps
        // the item that comes first in the XAML.
        var nearest = items.OrderBy(i => Math.Abs(double.Parse((string)i.Tag, CultureInfo.InvariantCulture) - common.ThumbLimitGb)).First();
        ThumbLimitChoice.SelectedItem = nearest;

        _loadingThumbs = false;

        // Measured off the UI thread — a folder of thumbnails is a few thousand files.
        ThumbSizeText.Text = "재는 중…";
        // The size is measured on the pool, and the text is set back on the UI thread through the
        // dispatcher.
        _ = Task.Run(ThumbStore.SizeBytes).ContinueWith(t =>
            Dispatcher.BeginInvoke(() => ThumbSizeText.Text = $"{ReadableBytes(t.Result)} 사용 중"), TaskScheduler.Default);
    }

    /// <summary>Whether two folders are the same one, not the same TEXT — `C:\a` and `C:\a\` are.</summary>
    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                      StringComparison.OrdinalIgnoreCase);

    private void OnThumbPickClick(object sender, RoutedEventArgs e)
    {
        var common = _host.Common;
        if (common == null)
        {
            return;
        }
        var folder = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "썸네일 저장소 지정",
            InitialDirectory = Directory.Exists(common.ThumbDirectory) ? common.ThumbDirectory : null
        };
        if (folder.ShowDialog(this) == true)
        {
            MoveThumbs(folder.FolderName);
        }
    }

    private void OnThumbDefaultClick(object sender, RoutedEventArgs e) => MoveThumbs(null);

    /*
     * MOVE THROUGH THE STORE, NOT BESIDE IT. Only changing the setting would leave every
     * caption behind in the old folder and search an empty new one.
     */
    private void MoveThumbs(string? to)
    {
        var common = _host.Common;
        if (common == null)
        {
            return;
        }
        var current = common.ThumbDirectory;
        // No folder means the default one.
        var destination = to ?? ThumbStore.DefaultFolder;
        // Picking the folder already in use asks nothing and moves nothing.
        if (SameFolder(current, destination))
        {
            return;
        }
        var oldCache = ThumbStore.CacheIn(current);
        var newCache = ThumbStore.CacheIn(destination);
        var moved = StorageMove.AskAndMove(this, oldCache, newCache, "썸네일");
        try
        {
            // Passes the null for "default" through as it is, rather than the default path, so the
            // choice stays "default".
            common.SetThumbDirectory(to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Status($"썸네일 저장소를 바꾸지 못했습니다 · {ex.Message}", true);
            return;
        }
        // A caption written into the old cache during the move is taken into the new one once
        // things have settled, so nothing is lost.
        if (moved.Moved)
        {
            // Runs off the UI thread after the settle delay. The window does not wait for it or
            // report its result.
            _ = Task.Run(async () =>
            {
                await Task.Delay(ThumbStore.SettleAfterMove);
                ThumbStore.Absorb(oldCache, newCache);
            });
        }
        LoadThumbs();

        // The move's own note when it has one; otherwise the new folder.
        Status(moved.Note ?? $"썸네일 저장소 · {common.ThumbDirectory}", false);
    }

    private void OnThumbOpenClick(object sender, RoutedEventArgs e)
    {
        var common = _host.Common;
        if (common == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(common.ThumbDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status($"썸네일 저장소를 열지 못했습니다 · {ex.Message}", true);
            return;
        }

        var problem = ShellReveal.Reveal([common.ThumbDirectory]);
        if (problem != null)
        {
            Status(problem, true);
        }
    }

    /// <summary>Removes every caption. The pictures themselves are never touched.</summary>
    private void OnThumbClearClick(object sender, RoutedEventArgs e)
    {
        if (!AxMessage.Confirm(this,
            "썸네일 캐시를 비울까요?",
            "다시 볼 때 새로 만듭니다 · 원본 그림 · 영상은 그대로입니다.",
            "비우기", "취소", AxMessageIcon.Info, false, null))
        {
            return;
        }

        ThumbSizeText.Text = "비우는 중…";
        _ = Task.Run(ThumbStore.Clear).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            // The result is in bytes; dividing by 1048576 shows whole MiB.
            Status($"썸네일 캐시를 비웠습니다 · {t.Result / 1048576.0:0} MB", false);
            LoadThumbs();
        }), TaskScheduler.Default);
    }

    /*
     * LIVE, not on a Save button: the other pages on this window already work that way.
     * `_loadingThumbs` keeps loading a saved limit from reading as the user choosing it.
     */
    private void OnThumbLimitChoice(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingThumbs || _host.Common is not { } common
            || (ThumbLimitChoice.SelectedItem as ComboBoxItem)?.Tag is not string tag)
        {
            return;
        }
        try
        {
            common.SetThumbLimitGb(double.Parse(tag, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status($"상한을 저장하지 못했습니다 · {ex.Message}", true);
        }
    }

    /// <summary>
    /// Below 1 GiB it shows whole MB, otherwise GB to one decimal: 1610612736 bytes shows "1.5 GB".
    /// </summary>
    private static string ReadableBytes(long bytes) =>
        bytes < 1024L * 1024 * 1024 ? $"{bytes / 1048576.0:0} MB" : $"{bytes / 1073741824.0:0.0} GB";

    /// <summary>Through the owner, so the rest of it learns of the new folder.</summary>
    private void OnPickFolderClick(object sender, RoutedEventArgs e)
    {
        var problem = _host.ChooseOutputFolder(this);
        if (problem != null)
        {
            Status(problem, true);
            return;
        }
        LoadStorage();
        Status($"저장 폴더 · {_host.OutputDirectory}", false);
    }

    /// <summary>Looks while it is typed, writes once — on Enter or on leaving the box.</summary>
    private void OnPrefixKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return)
        {
            return;
        }
        e.Handled = true;
        CommitPrefix();
    }

    private void OnPrefixCommit(object sender, KeyboardFocusChangedEventArgs e) => CommitPrefix();

    private void CommitPrefix()
    {
        // Unchanged text does nothing, so Enter followed by leaving the box writes only once.
        if (PrefixBox.Text == _host.FilePrefix)
        {
            return;
        }

        // A refusal is the message the user sees, and the box goes back to the name that is kept.
        var problem = _host.SetFilePrefix(PrefixBox.Text);
        if (problem != null)
        {
            Status(problem, true);
            PrefixBox.Text = _host.FilePrefix;
        }
        else
        {
            Status($"파일 이름 · {_host.FilePrefix}", false);
        }
        LoadStorage();
    }

    /// <summary>
    /// Told that the owner changed the recording, whichever app did it. Ignored while this
    /// window is the one saving, or it would read back what it just wrote. Also refreshes the
    /// device lists while that page is open.
    /// </summary>
    private void OnOwnerRecordingChanged(object? sender, EventArgs e)
    {
        if (_saving)
        {
            return;
        }
        LoadRecording();
        LoadDevicesIfShown();
    }

    // ------------------------------------------------------------ Recording

    private void LoadRecording()
    {
        _loadingOptions = true;
        var recording = _host.SavedRecording;

        // An unknown codec id shows the first codec. It is not saved, because _loadingOptions is
        // still set.
        CodecChoice.SelectedItem = EncodingProfile.Codecs.FirstOrDefault(c => c.Id == recording.Codec) ?? EncodingProfile.Codecs[0];
        SystemEnabled.IsChecked = recording.SystemAudio;
        MicEnabled.IsChecked = recording.Microphone;
        SystemVolume.Value = recording.SystemVolume;
        MicVolume.Value = recording.MicVolume;
        CursorEnabled.IsChecked = _host.CaptureCursor;

        _loadingOptions = false;
        UpdateProfileText();
    }

    private void UpdateProfileText()
    {
        var recording = _host.SavedRecording;
        var region = _host.CaptureRegion;
        // Bitrate is in bits per second: 12000000 shows "12 Mbps" and 12345678 shows "12.3 Mbps".
        var bitrate = EncodingProfile.Bitrate(recording.ReferenceMbps, region.Width, region.Height);

        /*
         * Bitrate in BITS per SECOND, shown in SI megabits, rounded to one decimal — what the
         * encoder is told.
         */
        ProfileText.Text = $"{recording.Fps} FPS · {bitrate / 1e6:0.#} Mbps · {region.Width} × {region.Height} · AAC {EncodingProfile.AudioLabel(recording)}";
    }

    /// <summary>
    /// Saves one change and SAYS IT — or says why it could not.
    /// </summary>
    private void Apply(RecordingOptions value, string note)
    {
        // Checked before the refusal, so controls being filled by the refusal's own reload cannot
        // refuse again.
        if (_loadingOptions)
        {
            return;
        }
        if (RefuseWhileRecording())
        {
            return;
        }

        // Held across SaveRecording, so a RecordingChanged raised inside it does not reload the
        // page mid-save.
        _saving = true;
        try
        {
            _host.SaveRecording(value);
            UpdateProfileText();
            Status(note, false);
        }
        catch (Exception ex)
        {
            // The saved recording did not change, so the boxes must keep saying what is
            // actually saved. Silence here is indistinguishable from "the box you just touched
            // did nothing".
            LoadRecording();
            Status($"설정 저장 실패 · {ex.Message}", true);
        }
        finally
        {
            _saving = false;
        }
    }

    private void OnCursorChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _loadingOptions)
        {
            return;
        }
        if (RefuseWhileRecording())
        {
            return;
        }

        /*
         * THROUGH THE HOST, NOT THE FILE, so everything else showing this setting learns of it.
         */
        try
        {
            _host.SetCaptureCursor(CursorEnabled.IsChecked == true);
            Status(CursorEnabled.IsChecked == true ? "마우스 커서 찍음" : "마우스 커서 안 찍음", false);
        }
        catch (Exception ex)
        {
            // Back to what is saved.
            CursorEnabled.IsChecked = _host.CaptureCursor;
            Status($"커서 설정 저장 실패 · {ex.Message}", true);
        }
    }

    /// <summary>
    /// REFUSES WHILE A RECORDING RUNS OR THE OWNER IS BUSY, puts the boxes back to what is saved
    /// and says so, rather than discarding the edit silently.
    /// </summary>
    private bool RefuseWhileRecording()
    {
        if (!_host.IsRecording && !_host.IsBusy)
        {
            return false;
        }
        // A volume waiting out its write would land AFTER the reload below and overwrite the
        // value that was just put back.
        _volumeCommit.Stop();
        LoadRecording();
        LoadDevicesIfShown();
        Status("녹화 중에는 바꿀 수 없습니다. 녹화가 끝난 뒤에 바꾸세요.", true);
        return true;
    }

    // ----------------------------------------------------------- Audio page

    private void OnCodecChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loadingOptions || CodecChoice.SelectedItem is not VideoCodec codec)
        {
            return;
        }
        Apply(_host.SavedRecording with { Codec = codec.Id }, $"코덱 · {codec.Label}");
        // The check reads the saved codec, so a refused change checks the codec that stays.
        _ = CheckEncoderAsync();
    }

    private void OnAudioOptionChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _loadingOptions)
        {
            return;
        }
        Apply(_host.SavedRecording with
        {
            SystemAudio = SystemEnabled.IsChecked == true,
            Microphone = MicEnabled.IsChecked == true
        }, $"시스템 사운드 {(SystemEnabled.IsChecked == true ? "켬" : "끔")} · 마이크 {(MicEnabled.IsChecked == true ? "켬" : "끔")}");
    }

    /// <summary>
    /// NOT SAVED ON EVERY VALUE CHANGED: a dragged slider changes many times a second. The
    /// timer saves once the value has rested.
    /// </summary>
    private void OnAudioVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _loadingOptions)
        {
            return;
        }
        _volumeCommit.Stop();
        // Stopping and starting restarts the interval, so only 300 ms without a change commits.
        _volumeCommit.Start();
    }

    private void CommitVolume()
    {
        _volumeCommit.Stop();
        if (!_ready || _loadingOptions)
        {
            return;
        }

        // P0 formats in the current culture, so 0.75 shows as 75 percent in that culture's form.
        Apply(_host.SavedRecording with { SystemVolume = SystemVolume.Value, MicVolume = MicVolume.Value },
            $"볼륨 · 시스템 {SystemVolume.Value:P0} · 마이크 {MicVolume.Value:P0}");
    }

    private async Task CheckEncoderAsync()
    {
        // Hidden while checking, so a result for an earlier codec is never left showing.
        var version = ++_encoderCheckVersion;
        var codec = _host.SavedRecording.Codec;
        EncoderStatus.Visibility = Visibility.Collapsed;
        EncoderStatus.Text = "";

        // Checked with a small 320 × 180 frame.
        var message = await NvencSupport.CheckAsync(codec, 320, 180);
        // A newer check has started, or the window is no longer loaded; this result is dropped.
        if (version != _encoderCheckVersion || !IsLoaded)
        {
            return;
        }
        EncoderStatus.Text = message == null ? "" : $"NVIDIA NVENC 사용 불가 · {message}";
        EncoderStatus.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Puts the recording back to the host's NVIDIA defaults. Refused while a recording runs,
    /// the owner is busy or it is closing.
    /// </summary>
    private void OnRestoreNvidiaClick(object sender, RoutedEventArgs e)
    {
        if (_host.IsRecording || _host.IsBusy || _host.IsClosing)
        {
            Status("녹화가 끝난 뒤에 되돌릴 수 있습니다.", true);
            return;
        }
        try
        {
            _host.RestoreNvidiaDefaults();
            LoadRecording();
            LoadDevicesIfShown();
            Status("NVIDIA 초기값 저장 완료 · H.264 / 60F High 60M / AAC / 시스템 사운드 ON / 커서 OFF", false);
            _ = CheckEncoderAsync();
        }
        catch (Exception ex)
        {
            Status($"초기값 저장 실패 · {ex.Message}", true);
        }
    }

    // --------------------------------------------------------- Devices page

    private void LoadDevicesIfShown()
    {
        if (NavDevices.IsChecked == true)
        {
            _ = LoadDevicesAsync();
        }
    }

    /*
     * The device lists are read off the UI thread.
     */
    private async Task LoadDevicesAsync()
    {
        /*
         * Monotonic: only the newest read may fill the lists, and none after the window closed.
         */
        var version = ++_deviceVersion;

        var recording = _host.SavedRecording;
        _loadingOptions = true;
        // A saved value that is not in the list gives index -1, shown as the first item.
        SampleRateChoice.SelectedIndex = Math.Max(0, Array.IndexOf(EncodingProfile.SampleRates, recording.SampleRate));
        // Only 1 shows as mono; any other channel count shows as stereo.
        ChannelChoice.SelectedIndex = recording.Channels == 1 ? 0 : 1;
        AudioKbpsChoice.SelectedIndex = Math.Max(0, Array.IndexOf(EncodingProfile.AudioKbpsChoices, recording.AudioKbps));
        _loadingOptions = false;

        DeviceHint.Text = "형식·채널·비트레이트는 저장되는 파일의 소리에 적용됩니다. 녹음은 장치가 주는 그대로 받습니다.";

        IReadOnlyList<AudioDevice> microphones, playback;
        try
        {
            (microphones, playback) = await Task.Run(() => (
                AudioDevices.List(NAudio.CoreAudioApi.DataFlow.Capture),
                AudioDevices.List(NAudio.CoreAudioApi.DataFlow.Render)));
        }
        catch (Exception ex)
        {
            CrashGuard.Log("settings-devices", ex);
            Status($"장치 목록을 읽지 못했습니다 · {ex.Message}", true);
            return;
        }
        if (version != _deviceVersion || _closed)
        {
            return;
        }
        // Read again after the await, because the saved recording may have changed meanwhile.
        recording = _host.SavedRecording;
        _loadingOptions = true;
        FillDeviceChoice(MicDeviceChoice, microphones, recording.MicDevice);
        FillDeviceChoice(SystemDeviceChoice, playback, recording.SystemDevice);
        _loadingOptions = false;
    }

    private void OnDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loadingOptions)
        {
            return;
        }
        // No selection saves an empty id, the same value a fresh RecordingOptions holds.
        var micId = (MicDeviceChoice.SelectedItem as AudioDevice)?.Id ?? "";
        var systemId = (SystemDeviceChoice.SelectedItem as AudioDevice)?.Id ?? "";
        var byMic = sender == MicDeviceChoice;
        var chosen = (byMic ? MicDeviceChoice.SelectedItem : SystemDeviceChoice.SelectedItem) as AudioDevice;
        Apply(_host.SavedRecording with { MicDevice = micId, SystemDevice = systemId },
            $"{(byMic ? "마이크 · " : "오디오 · ")}{chosen?.Name ?? "기본 장치"}");
    }

    private void OnAudioFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loadingOptions)
        {
            return;
        }
        var sampleRate = EncodingProfile.SampleRates.ElementAtOrDefault(SampleRateChoice.SelectedIndex);
        var kbps = EncodingProfile.AudioKbpsChoices.ElementAtOrDefault(AudioKbpsChoice.SelectedIndex);
        // Mirrors the load: index 0 is mono and anything else is stereo.
        var channels = ChannelChoice.SelectedIndex == 0 ? 1 : 2;
        var options = _host.SavedRecording with { SampleRate = sampleRate, Channels = channels, AudioKbps = kbps };
        Apply(options, $"오디오 · {EncodingProfile.AudioLabel(options)}");
    }

    private void OnRefreshDevicesClick(object sender, RoutedEventArgs e) => _ = RefreshDevicesAsync();

    private async Task RefreshDevicesAsync()
    {
        await LoadDevicesAsync();
        Status("장치 목록을 다시 읽었습니다.", false);
    }

    private static void FillDeviceChoice(ComboBox box, IReadOnlyList<AudioDevice> devices, string chosen)
    {
        var items = devices.ToList();
        // A saved device that is not connected stays listed and selected, rather than the choice
        // quietly moving to another device.
        if (!string.IsNullOrEmpty(chosen) && items.All(d => d.Id != chosen))
        {
            items.Add(new AudioDevice(chosen, "연결되지 않은 장치"));
        }
        box.ItemsSource = items;
        box.SelectedItem = items.FirstOrDefault(d => d.Id == chosen) ?? items[0];
    }

    // ------------------------------------------------------------ Navigation

    /// <summary>Opens a page by name, from outside the nav — the recorder's tray items use it.</summary>
    public void ShowPage(SettingsPage page)
    {
        // A host was given only the pages it has features for. A request for another page
        // falls back to Shortcuts, which every host has; it must never reach a page the host
        // did not offer.
        if (!_host.Pages.Contains(page))
        {
            page = SettingsPage.Shortcuts;
        }

        var nav = page switch
        {
            SettingsPage.Storage => NavStorage,
            SettingsPage.Recording => NavRecording,
            SettingsPage.Devices => NavDevices,
            SettingsPage.About => NavAbout,
            SettingsPage.Thumbs => NavThumbs,
            SettingsPage.Tool => NavTool,
            _ => NavShortcuts,
        };
        // Checked does not fire again for a button already checked, so the page is reloaded
        // directly.
        if (nav.IsChecked == true)
        {
            OnNavChanged(nav, new RoutedEventArgs());
        }
        else
        {
            nav.IsChecked = true;
        }
    }

    private void OnNavChanged(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent, before the later pages exist.
        if (ShortcutPage == null || DevicePage == null || AboutPage == null)
        {
            return; // Fired while the XAML is still being read.
        }
        ShortcutPage.Visibility = Of(NavShortcuts);
        StoragePage.Visibility = Of(NavStorage);
        RecordingPage.Visibility = Of(NavRecording);
        DevicePage.Visibility = Of(NavDevices);
        AboutPage.Visibility = Of(NavAbout);
        ThumbsPage.Visibility = Of(NavThumbs);
        ToolPage.Visibility = Of(NavTool);

        ResetButton.Visibility = Of(NavShortcuts);
        SaveButton.Visibility = Visibility.Collapsed; // Every page saves as it changes.

        if (NavStorage.IsChecked == true) LoadStorage();
        if (NavRecording.IsChecked == true)
        {
            LoadRecording();
            _ = CheckEncoderAsync();
        }
        if (NavDevices.IsChecked == true) _ = LoadDevicesAsync();
        if (NavAbout.IsChecked == true) LoadAbout();
        if (NavThumbs.IsChecked == true) LoadThumbs();
        Status("", false);
    }

    private static Visibility Of(RadioButton nav) => nav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------- About

    /*
     * The commit comes from BUILD.txt written next to the program, not from the version string.
     * A missing or unreadable file shows the version alone.
     */

    /// <summary>The build's commit, from BUILD.txt beside the program — or null.</summary>
    public static string? BuildCommit()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "BUILD.txt");
            if (!File.Exists(path))
            {
                return null;
            }
            // The first "commit=" line wins, and its value is trimmed.
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.StartsWith("commit=", StringComparison.Ordinal))
                {
                    return line["commit=".Length..].Trim();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>The version line, with a marker for a beta build.</summary>
    public static string AboutVersionText() => BuildInfo.Version + (BuildInfo.IsBeta ? " · 베타" : "");

    /// <summary>Read fresh each time the page is shown.</summary>
    private void LoadAbout()
    {
        var about = _host.About;
        AboutTitle.Text = about.Title;

        // A second line under the title, collapsed when the host gives none.
        AboutGroup.Text = about.Group ?? "";
        AboutGroup.Visibility = about.Group == null ? Visibility.Collapsed : Visibility.Visible;
        // Without the group line, the top margin keeps the grid at the same distance from the
        // title.
        AboutGrid.Margin = new Thickness(0, about.Group == null ? 14 : 0, 0, 0);

        AboutAuthor.Text = about.Author;
        AboutVersion.Text = AboutVersionText();
        if (about.ShowCommit && BuildCommit() is { } commit)
        {
            AboutVersion.Text += $" · 커밋 {commit}";
        }

        var help = HelpDocument;
        HelpButton.IsEnabled = help != null;
        HelpButton.Content = help == null ? "설명서를 찾지 못함" : "사용 설명서 열기";
        HelpButton.ToolTip = help ?? "실행 파일 옆 help\\index.html 을 찾지 못했습니다.";

        // Read back each time, so the box shows the setting in force.
        _loadingAutoReport = true;
        AutoReportCheck.IsChecked = ProblemReports.AutoSend;
        _loadingAutoReport = false;
    }

    private void OnReportClick(object sender, RoutedEventArgs e) => ProblemReporter.ShowManual(this);

    private void OnAutoReportChanged(object sender, RoutedEventArgs e)
    {
        // Also ignores changes made before the window has loaded.
        if (_loadingAutoReport || !IsLoaded)
        {
            return;
        }
        ProblemReports.AutoSend = AutoReportCheck.IsChecked == true;
    }

    /// <summary>The user's manual: beside the program first, then, for a developer run, under doc\help walking up from the output.</summary>
    private static string? HelpDocument
    {
        get
        {
            var installed = Path.Combine(AppContext.BaseDirectory, "help", "index.html");
            if (File.Exists(installed))
            {
                return installed;
            }
            // Walks up from the output folder to the root; the first doc\help\index.html found
            // wins.
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var candidate = Path.Combine(folder.FullName, "doc", "help", "index.html");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        var document = HelpDocument;
        if (document == null)
        {
            return;
        }
        // UseShellExecute is needed for a document path. Without it, Process.Start would try to
        // run the HTML file as a program.
        try
        {
            // Handed to the shell: the document is HTML, and the user decides what opens it.
            Process.Start(new ProcessStartInfo(document) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status($"사용 설명서를 열지 못했습니다 · {ex.Message}", true);
        }
    }

    private void Status(string text, bool bad)
    {
        StatusText.Text = text;
        StatusText.Foreground = bad ? Brushes.IndianRed : Brushes.Gray;
    }
}
