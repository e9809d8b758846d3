namespace AX;

using System.Globalization;
using System.IO;
using System.Text.Json;
using AX.Shot;

/// <summary>"공통" 설정 — 출력 폴더 · 파일 이름 접두어 · 단축키 · 팔레트 · 캡처 폴더 · 썸네일 캐시.
/// 파일은 설정 폴더의 <c>common.json</c> 하나다.
///
/// <para>출력 폴더에 쓸 수 없으면 이번 실행만 기본 경로로 시작하되 저장된 값은 보존한다.</para></summary>
public sealed class CommonSettings : SettingsBook<CommonSettings.State>
{
   /// <summary>
   /// The first run starts with no shortcut overrides and an empty palette; the other fields take
   /// the State record defaults.
   /// </summary>
   public CommonSettings(string? folder = null) : base(Path.Combine(folder ?? SettingsFolder.Default, FileName), new(DefaultOutputDirectory, DefaultFilePrefix, new Dictionary<string, string>(), [])) { }
   public static bool IsPortable => SettingsFolder.IsPortable;
   public const string FileName = "common.json";
   public const string DefaultFilePrefix = "AX";
   /// <summary>
   /// Holds the output folder that should stay on disk while this run uses a fallback. Write saves
   /// this value instead of the fallback. It is null when no fallback is in use.
   /// </summary>
   private string? _storedOutputDirectory;

   /// <summary>포터블은 앱 폴더의 output 폴더이고, 설치판은 사용자 동영상 폴더의 AX 폴더다.</summary>
   public static string DefaultOutputDirectory => IsPortable ? Path.Combine(AppContext.BaseDirectory, "output") : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) is { Length: > 0 } videos
      ? Path.Combine(videos, DefaultFilePrefix)
      : Path.Combine(AppContext.BaseDirectory, "output");

   /// <summary>캡처 폴더의 기본값 — 사진 폴더의 AX 폴더. 사진 폴더가 없으면 앱 폴더의 output\images.</summary>
   public static string DefaultShotDirectory => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) is { Length: > 0 } pictures
      ? Path.Combine(pictures, DefaultFilePrefix)
      : Path.Combine(AppContext.BaseDirectory, "output", "images");

   public string OutputDirectory => Current.OutputDirectory;

   /// <summary>파일 이름의 접두어 — 앞으로 만드는 파일에만 적용된다.</summary>
   public string FilePrefix => Current.FilePrefix;

   /// <summary>기능 ID → 키. 기본값과 다른 키만 담긴다.</summary>
   public IReadOnlyDictionary<string, string> Shortcuts => Current.Shortcuts;

   /// <summary>기록된 키가 없거나 비어 있으면 기능의 기본값을, 정의되지 않은 ID는 빈 문자열을 돌려준다.</summary>
   public string ShortcutFor(string id) => Shortcuts.TryGetValue(id, out var v) && !string.IsNullOrWhiteSpace(v) ? v : AX.Shortcuts.Find(id)?.Default ?? "";

   /// <summary>색 선택창의 팔레트 색(최대 5개).</summary>
   public IReadOnlyList<string> PaletteColors => Current.PaletteColors;

   /// <summary>캡처 폴더. 지정하지 않았으면 기본 캡처 폴더를 돌려준다.</summary>
   public string ShotDirectory => Current.ShotDirectory ?? DefaultShotDirectory;

   /// <summary>캡처 도구가 마지막으로 고른 영역. 비어 있거나 해석할 수 없으면 null.</summary>
   public PixelRect? ShotLastRegion
   {
      get
      {
         var pieces = (Current.ShotLastRegion ?? "").Split(',');
         // The stored form is "x,y,w,h", for example "10,20,300,200". A zero or negative width or
         // height is treated as no region.
         return pieces.Length is 4 && int.TryParse(pieces[0], out var x) && int.TryParse(pieces[1], out var y) && int.TryParse(pieces[2], out var w) && int.TryParse(pieces[3], out var h) && w > 0 && h > 0 ? new(x, y, w, h) : null;
      }
   }

   /// <summary>썸네일 캐시 폴더. 값이 없으면 기본 위치를 쓴다.</summary>
   public string ThumbDirectory => Current.ThumbDirectory ?? ThumbStore.DefaultFolder;

   /// <summary>썸네일 캐시 용량 한계(GB). 기본값은 2GB.</summary>
   public double ThumbLimitGb => Current.ThumbLimitGb;

   /// <summary>비우거나 기본 위치를 고르면 기본값으로, 다른 폴더를 고르면 그 폴더로 저장한다. 기존 캐시는 옮기지 않는다.</summary>
   public void SetThumbDirectory(string? folder)
   {
      // Full paths are compared ignoring case. Choosing the default location stores null, so the
      // cache follows DefaultFolder rather than a fixed copy of it.
      var next = string.IsNullOrWhiteSpace(folder) || string.Equals(Path.GetFullPath(folder), Path.GetFullPath(ThumbStore.DefaultFolder), StringComparison.OrdinalIgnoreCase) ? null : Path.GetFullPath(folder);
      Save(Current with { ThumbDirectory = next });
      // The store is reconfigured only after Save returns. A failed save throws first and leaves
      // the cache settings as they were.
      ThumbStore.Configure(next, Current.ThumbLimitGb);
   }

   /// <summary>한계를 0.5~20GB 로 자르고, 숫자가 아니면 2GB 를 쓴다.</summary>
   public void SetThumbLimitGb(double gb)
   {
      // NaN and infinity become 2 before clamping. Math.Clamp passes NaN through unchanged.
      var next = Math.Clamp(double.IsFinite(gb) ? gb : 2, ExplorerLook.CacheLimitMinGb, ExplorerLook.CacheLimitMaxGb);
      Save(Current with { ThumbLimitGb = next });
      ThumbStore.Configure(Current.ThumbDirectory, next);
   }

   public void SetShotLastRegion(PixelRect area)
   {
      var next = string.Join(',', area.X, area.Y, area.Width, area.Height);
      // An unchanged region is not written again, and a region with no area is never recorded.
      if (next == Current.ShotLastRegion || area.Width <= 0 || area.Height <= 0) return;
      // No settings-changed signal is sent for this value.
      Save(Current with { ShotLastRegion = next }, notify: false);
   }

   /// <summary>캡처를 복사할 폴더(없으면 null).</summary>
   public string? ShotCapture => Current.ShotCapture;

   /// <summary>복사 폴더가 있고 캡처 폴더 안의 하위 폴더이면 그 폴더를, 아니면 캡처 폴더를 돌려준다.</summary>
   public string ShotCaptureDirectory
   {
      get
      {
         var root = ShotDirectory;
         if (Current.ShotCapture is not { } given || !Directory.Exists(given)) return root;
         // "." means the same folder and a leading ".." means outside it. A rooted result means
         // another drive. Each of these falls back to the capture folder.
         var relation = Path.GetRelativePath(Path.GetFullPath(root), given);
         return relation != "." && !relation.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relation) ? given : root;
      }
   }

   /// <summary>스키마 2 이전 파일에서 캡처 단축키 항목과 캡처 기본키 값을 가진 항목을 지운다.</summary>
   protected override void Migrate(Dictionary<string, string> saved)
   {
      // A missing or unreadable schema value counts as an old file.
      if (int.TryParse(saved.GetValueOrDefault("schema"), out var s) && s >= 2) return;
      if (Json<Dictionary<string, string>>(saved, "shortcuts") is not { } shortcuts) return;
      var shot = AX.Shortcuts.Find("shot.capture")!;
      // This also drops other IDs whose key equals the capture default, not only the capture
      // entry. For example, another function mapped to that same key is removed.
      var edited = shortcuts.Where(p => p.Key != shot.Id && p.Value != shot.Default).ToDictionary(p => p.Key, p => p.Value);
      // The file is rewritten only when something was removed.
      if (edited.Count != shortcuts.Count) saved["shortcuts"] = JsonSerializer.Serialize(edited);
   }

   protected override void Read(Dictionary<string, string> saved, ref State state)
   {
      // Each key is read on its own. A missing or unreadable value keeps the value already in
      // state.
      if (saved.TryGetValue("outputDirectory", out var folder) && SettingsFolder.FromStored(folder) is { } directory) state = state with { OutputDirectory = directory };
      if (TryCleanPrefix(saved.GetValueOrDefault("filePrefix"), out var prefix)) state = state with { FilePrefix = prefix };
      // Invalid colours turn into "#FFFFFF" before Distinct, so several bad entries collapse into
      // one. At most 5 are kept.
      if (Json<string[]>(saved, "paletteColors") is { } colors) state = state with { PaletteColors = colors.Select(c => ColorText.Clean(c, "#FFFFFF")).Distinct().Take(5).ToArray() };
      if (saved.TryGetValue("shotDirectory", out var shotFolder) && SettingsFolder.FromStored(shotFolder) is { } shotDirectory) state = state with { ShotDirectory = shotDirectory };
      if (saved.TryGetValue("shotCapture", out var capture) && SettingsFolder.FromStored(capture) is { } captureFolder) state = state with { ShotCapture = captureFolder };
      if (saved.TryGetValue("shotLastRegion", out var region)) state = state with { ShotLastRegion = region };
      if (saved.TryGetValue("thumbDirectory", out var cache) && SettingsFolder.FromStored(cache) is { } thumbDirectory) state = state with { ThumbDirectory = thumbDirectory };
      // The limit is parsed in the invariant culture to match the "R" invariant format that Write
      // uses. The value is clamped to the same range as SetThumbLimitGb.
      if (saved.TryGetValue("thumbLimitGb", out var limit) && double.TryParse(limit, NumberStyles.Float, CultureInfo.InvariantCulture, out var limitGb)) state = state with { ThumbLimitGb = Math.Clamp(limitGb, ExplorerLook.CacheLimitMinGb, ExplorerLook.CacheLimitMaxGb) };
      if (bool.TryParse(saved.GetValueOrDefault("forceHotkeys"), out var force)) state = state with { ForceHotkeys = force };
      if (bool.TryParse(saved.GetValueOrDefault("explorerLatestOnly"), out var latest)) state = state with { ExplorerLatestOnly = latest };
      if (Json<Dictionary<string, double>>(saved, "saveSpeeds") is { } speeds) state = state with { SaveSpeeds = speeds };
      // Values of 40 characters or more are ignored.
      if (saved.TryGetValue("updatePopupSize", out var popup) && popup.Length is > 0 and < 40) state = state with { UpdatePopupSize = popup };
      state = state with { Shortcuts = ReadShortcuts(saved) };
      // Entries for IDs this build does not define are kept so that Write can put them back. The
      // length limits bound what is carried over.
      _foreignShortcuts = (Json<Dictionary<string, string>>(saved, "shortcuts") ?? []).Where(pair => AX.Shortcuts.Find(pair.Key) is null
         && pair.Key.Length is > 0 and < 100 && pair.Value.Length < 100).ToDictionary(pair => pair.Key, pair => pair.Value);
      ThumbStore.Configure(state.ThumbDirectory, state.ThumbLimitGb);
   }

   private Dictionary<string, string> _foreignShortcuts = [];
   protected override Dictionary<string, string> Write(State state)
   {
      var values = new Dictionary<string, string>
      {
         ["outputDirectory"] = SettingsFolder.ToStored(_storedOutputDirectory ?? state.OutputDirectory),
         ["filePrefix"] = state.FilePrefix,
         ["shortcuts"] = JsonSerializer.Serialize(_foreignShortcuts.Count is 0 ? state.Shortcuts : _foreignShortcuts.Concat(state.Shortcuts).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value)),
         ["paletteColors"] = JsonSerializer.Serialize(state.PaletteColors),
         ["forceHotkeys"] = state.ForceHotkeys.ToString(),
         ["explorerLatestOnly"] = state.ExplorerLatestOnly.ToString(),
      };
      if (state.ShotDirectory is { } shotFolder) values["shotDirectory"] = SettingsFolder.ToStored(shotFolder);
      if (state.ShotCapture is { } capture) values["shotCapture"] = SettingsFolder.ToStored(capture);
      if (state.ShotLastRegion is { } region) values["shotLastRegion"] = region;
      // This key is always written; an empty string stands for the default cache location.
      values["thumbDirectory"] = state.ThumbDirectory is { } cache ? SettingsFolder.ToStored(cache) : "";
      // "R" keeps the double round-trippable through Read.
      values["thumbLimitGb"] = state.ThumbLimitGb.ToString("R", CultureInfo.InvariantCulture);
      if (state.SaveSpeeds is { } speeds) values["saveSpeeds"] = JsonSerializer.Serialize(speeds);
      if (state.UpdatePopupSize is { } popup) values["updatePopupSize"] = popup;
      return values;
   }

   /// <summary>디스크의 출력 폴더가 보관한 값과 같으면 이번 실행의 폴더를 유지하고, 다르면 보관한 값을 버리고 디스크 값을 따른다.</summary>
   protected override State BeforeOverlay(State previous, State disk)
   {
      // The disk still has the folder this run started from, so the fallback for this run stays in
      // place.
      if (string.Equals(disk.OutputDirectory, _storedOutputDirectory ?? previous.OutputDirectory, StringComparison.OrdinalIgnoreCase)) return disk with { OutputDirectory = previous.OutputDirectory };
      // The disk now names a different folder, so the remembered original no longer applies.
      _storedOutputDirectory = null;
      return disk;
   }

   /// <summary>저장에 실패하면 보관한 출력 폴더 값을 되돌리고, 성공하면 설정 변경 신호를 보낸다.</summary>
   private void Save(State next, bool notify = true)
   {
      // This keeps the value from before Commit, so a failed save leaves the remembered folder
      // unchanged.
      var directory = _storedOutputDirectory;
      try { Commit(next); }
      catch { _storedOutputDirectory = directory; throw; }
      // The signal is sent only after a successful commit.
      if (notify) ToolSignal.Post(ToolSignalKind.SettingsChanged);
   }

   /// <summary>파일 이름에 붙는 접두어를 다듬는다. 앞뒤 공백과 점(.)을 걷은 뒤
   /// 비었거나 40자를 넘기거나 파일 이름에 쓸 수 없는 문자가 있으면 거부한다.</summary>
   public static bool TryCleanPrefix(string? value, out string prefix)
   {
      // Spaces are trimmed before dots, so "..AX.." becomes "AX". A space sitting between dots and
      // text is kept.
      prefix = (value ?? "").Trim().Trim('.');
      return prefix.Length is > 0 and <= 40 && prefix.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
   }

   public void SetFilePrefix(string value)
   {
      if (!TryCleanPrefix(value, out var prefix)) throw new ArgumentException("파일 이름에 쓸 수 없는 접두어입니다. 1~40자, 경로 기호와 특수문자는 쓸 수 없습니다.");
      Save(Current with { FilePrefix = prefix });
   }

   /// <summary>출력 폴더를 바꾼다. 쓸 수 있는지 먼저 확인한 뒤 저장한다.</summary>
   public void SetOutputDirectory(string directory)
   {
      // The full path is checked and stored, so the test and the saved value name the same folder.
      var next = Path.GetFullPath(directory);
      VerifyWritable(next);
      var saved = _storedOutputDirectory;
      // An explicit choice ends any fallback, and Write then saves the new folder.
      _storedOutputDirectory = null;   // 저장에 실패하면 보관한 값을 되돌린다.
      try { Save(Current with { OutputDirectory = next }); }
      catch { _storedOutputDirectory = saved; throw; }
   }

   /// <summary>캡처 폴더를 바꾼다. 쓸 수 있는지 먼저 확인한 뒤 저장한다.</summary>
   public void SetShotDirectory(string directory)
   {
      var next = Path.GetFullPath(directory);
      VerifyWritable(next);
      Save(Current with { ShotDirectory = next });
   }

   /// <summary>캡처 복사 폴더를 바꾼다. null 은 복사 폴더 없음. 값이 바뀔 때만 저장하고 신호를 보낸다.</summary>
   public void SetShotCapture(string? path)
   {
      // The trailing separator is removed so that "C:\x\" and "C:\x" compare as equal below.
      var next = path is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
      if (string.Equals(next, Current.ShotCapture, StringComparison.OrdinalIgnoreCase)) return;
      Save(Current with { ShotCapture = next });
   }

   /// <summary>팔레트 색 저장 — 색 표기를 정리하고 중복을 뺀 앞의 5개만 남긴다.</summary>
   public void SetPaletteColors(IEnumerable<string> colors) => Save(Current with { PaletteColors = colors.Select(c => ColorText.Clean(c, "#FFFFFF")).Distinct().Take(5).ToArray() });

   /// <summary>마지막 업데이트 확인 창의 크기. 비우거나 해석할 수 없으면 null 을 돌려준다.</summary>
   public (double Width, double Height)? UpdatePopupSize
   {
      get
      {
         var pieces = Current.UpdatePopupSize?.Split(',');
         return pieces is { Length: 2 } && double.TryParse(pieces[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && double.TryParse(pieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) && width > 0 && height > 0
            ? (width, height)
            : null;
      }
   }

   public void SetUpdatePopupSize(double width, double height)
   {
      // Sizes are rounded to whole numbers in the invariant culture, which the getter parses back.
      var next = Current with { UpdatePopupSize = $"{Math.Round(width).ToString(CultureInfo.InvariantCulture)},{Math.Round(height).ToString(CultureInfo.InvariantCulture)}" };
      Save(next, notify: false);
      // Only the settings window is told; no settings-changed signal is posted.
      SettingsWindow.NotifyState();
   }

   /// <summary>단축키를 강제로 등록하는 설정. 기본값은 켜짐이다.</summary>
   public bool ForceHotkeys => Current.ForceHotkeys;

   public void SetForceHotkeys(bool on)
   {
      // The value is saved and signalled only when it changes.
      if (on != ForceHotkeys) Save(Current with { ForceHotkeys = on });
   }

   /// <summary>탐색기의 "최신만" 설정. 기본값은 켜짐이다.</summary>
   public bool ExplorerLatestOnly => Current.ExplorerLatestOnly;

   public void SetExplorerLatestOnly(bool on)
   {
      // The value is saved and signalled only when it changes.
      if (on != ExplorerLatestOnly) Save(Current with { ExplorerLatestOnly = on });
   }

   /// <summary>기록된 저장 속도. 아직 잰 값이 없으면 null.</summary>
   public IReadOnlyDictionary<string, double>? SaveSpeeds => Current.SaveSpeeds;

   /// <summary>저장 속도를 기록한다. 설정 변경 신호는 보내지 않는다.</summary>
   public void SetSaveSpeeds(IReadOnlyDictionary<string, double> speeds) => Save(Current with { SaveSpeeds = speeds }, notify: false);

   /// <summary>단축키 저장 — 해석할 수 없는 키나 전역 등록이 안 되는 전역 범위 키는 거부한다.</summary>
   public void SetShortcuts(IReadOnlyDictionary<string, string> shortcuts)
   {
      // 정의된 ID만 남기고 기능의 기본값과 같은 키는 기록하지 않는다.
      var next = new Dictionary<string, string>();
      // Only defined IDs are walked, so unknown IDs in the input are dropped. The first bad key
      // throws before anything is saved.
      foreach (var def in AX.Shortcuts.All)
         if (shortcuts.TryGetValue(def.Id, out var key) && !string.IsNullOrWhiteSpace(key))
         {
            if (!ShortcutKey.TryParse(key, out var parsed)) throw new ArgumentException("쓸 수 없는 단축키입니다 · " + def.Label);
            if (def.Scope is ShortcutScope.Global && !parsed.CanBeGlobal) throw new ArgumentException("전역 단축키는 F 키 · PrtSc 이거나 Ctrl·Alt·Shift 조합이라야 합니다 · " + def.Label);
            var label = parsed.ToString();
            // The canonical label is compared, so a key written another way that parses to the
            // default is not recorded.
            if (label != def.Default) next[def.Id] = label;
         }
      Save(Current with { Shortcuts = next });
   }

   private static IReadOnlyDictionary<string, string> ReadShortcuts(Dictionary<string, string> saved)
   {
      // 정의된 키 가운데 해석되는 값만 정식 표기로 남긴다.
      var result = new Dictionary<string, string>();
      foreach (var pair in Json<Dictionary<string, string>>(saved, "shortcuts") ?? [])
         if (AX.Shortcuts.Find(pair.Key) is not null && ShortcutKey.TryParse(pair.Value, out var key)) result[pair.Key] = key.ToString();
      // 앞선 기능과 같은 키로 겹치는 기능은 건너뛰고, 남은 것 중 기본값과 다른 기록만 돌려준다.
      var kept = new List<(string Key, ShortcutDef Def)>();
      var reset = new Dictionary<string, string>();
      foreach (var definition in AX.Shortcuts.All)
      {
         // A definition with no override competes with its default key.
         var key = result.TryGetValue(definition.Id, out var v) ? v : definition.Default;
         // A clashing definition is left out of both kept and reset, so it falls back to its
         // default.
         if (kept.Any(t => t.Key == key && AX.Shortcuts.Clash(t.Def, definition))) continue;
         kept.Add((key, definition));
         if (result.ContainsKey(definition.Id) && key != definition.Default) reset[definition.Id] = key;
      }
      return reset;
   }

   /// <summary>출력 폴더를 쓸 수 없으면 이번 실행만 기본 폴더로 돌리고, 저장된 기록은 덮어쓰지 않는다.</summary>
   public void EnsureOutputDirectory()
   {
      var originalFolder = _storedOutputDirectory ?? Current.OutputDirectory;
      try { VerifyWritable(OutputDirectory); return; }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
      // This is the videos-folder fallback. It is tried even in the portable build.
      var videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), DefaultFilePrefix);
      // 두 폴더가 같으면 한 번만 시도하고, 모두 실패하면 마지막 검사의 오류를 그대로 돌려준다.
      foreach (var directory in new[] { DefaultOutputDirectory, videos }.Distinct(StringComparer.OrdinalIgnoreCase))
         try
         {
            VerifyWritable(directory);
            // The original is remembered only when the fallback differs from it.
            if (!string.Equals(directory, originalFolder, StringComparison.OrdinalIgnoreCase)) _storedOutputDirectory = originalFolder;
            SetForThisRun(Current with { OutputDirectory = directory });
            return;
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
      // Every fallback failed, so the check runs again to surface its exception.
      VerifyWritable(videos);
   }

   /// <summary>폴더를 만들고 임시 파일을 열어 쓰기 가능을 검사한다.</summary>
   public static void VerifyWritable(string directory)
   {
      Directory.CreateDirectory(directory);
      // A GUID name with CreateNew never opens an existing file. DeleteOnClose removes the probe
      // when it is disposed.
      using var _ = new FileStream(Path.Combine(directory, $".ax-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
   }

   /// <summary>설정 값 묶음.</summary>
   public sealed record State(string OutputDirectory, string FilePrefix, IReadOnlyDictionary<string, string> Shortcuts, IReadOnlyList<string> PaletteColors, string? ShotDirectory = null, string? ShotCapture = null, string? ShotLastRegion = null, string? ThumbDirectory = null, double ThumbLimitGb = 2, bool ForceHotkeys = true, IReadOnlyDictionary<string, double>? SaveSpeeds = null, bool ExplorerLatestOnly = true, string? UpdatePopupSize = null);
}
