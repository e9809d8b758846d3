using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace AX;

/// <summary>설정 파일 하나 — 문자열 값만 담은 JSON 객체. 읽은 값은 바탕값 위에 얹고, 저장할 때는 디스크를 다시 읽어
/// 이번에 바꾼 값만 그 위에 얹어 적는다(다른 도구가 그사이 적은 값을 잃지 않게).
/// 파일은 곁에 <c>이름.json.무엇.tmp</c> 로 쓴 뒤 옮기고, 앞의 판은 <c>.bak</c> 로, 읽지 못한 파일은 <c>.bad</c> 로 비켜 둔다.</summary>
public abstract class SettingsBook<T> where T : class
{
    /// <summary>지금 적는 파일의 스키마 — 이보다 낮은 파일은 Migrate 가 고친다.</summary>
    public const int Schema = 2;

    /// <summary>
    /// Serialises Commit and SetForThisRun, so one read-merge-write finishes before the next one
    /// starts.
    /// </summary>
    private readonly object _gate = new();
    private readonly T _defaults;

    protected SettingsBook(string filePath, T defaults)
    {
        FilePath = Path.GetFullPath(filePath);
        _defaults = defaults;
        // A file that is absent, unreadable or not valid JSON starts this book from the defaults.
        Current = ReadDisk() ?? defaults;
    }

    public string FilePath { get; }

    public T Current { get; private set; }

    /// <summary>파일에 적힌 값을 state 위에 얹는다.</summary>
    protected abstract void Read(Dictionary<string, string> saved, ref T state);

    /// <summary>적을 값 — 키와 문자열.</summary>
    protected abstract Dictionary<string, string> Write(T state);

    /// <summary>예전 스키마의 값을 읽기 전에 고친다.</summary>
    protected virtual void Migrate(Dictionary<string, string> saved) { }

    /// <summary>저장 직전 다시 읽은 디스크 값 — 이번에 바꾼 값은 이 위에 얹힌다.</summary>
    protected virtual T BeforeOverlay(T previous, T disk) => disk;

    /// <summary>바꾼 값을 디스크의 최신 값 위에 얹어 적고 지금 값으로 삼는다.</summary>
    protected void Commit(T next)
    {
        lock (_gate)
        {
            var previous = Current;
            var disk = ReadDisk();
            // With nothing readable on disk, next is written whole. Otherwise only the properties
            // that differ between previous and next are laid over the disk values, so a value
            // another tool wrote survives unless this run changed that same property.
            var merged = disk is null ? next : Overlay(BeforeOverlay(previous, disk), previous, next);
            Save(merged);
            // Current changes only after Save returns; a Save that throws leaves it at previous.
            Current = merged;
        }
    }

    /// <summary>이번 실행에서만 값을 바꾼다 — 파일은 그대로.</summary>
    protected void SetForThisRun(T next)
    {
        lock (_gate) Current = next;
    }

    private T? ReadDisk()
    {
        Dictionary<string, string> saved;
        try
        {
            if (!File.Exists(FilePath)) return null;
            saved = Parse(File.ReadAllText(FilePath));
        }
        catch (JsonException)
        {
            // Malformed JSON is moved aside rather than left in place, where the next save would
            // copy it over the .bak.
            SetAside();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashGuard.Log("settings-read " + Path.GetFileName(FilePath), ex);
            // An I/O or access failure leaves the file where it is. A following Commit then sees
            // no disk values and writes next whole.
            return null;
        }
        Migrate(saved);
        // Every read starts from the defaults, so a key absent from the file keeps its default.
        // Read may replace the state through ref.
        var state = _defaults;
        Read(saved, ref state);
        return state;
    }

    private static Dictionary<string, string> Parse(string text)
    {
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("설정 파일이 객체가 아니다");
        var saved = new Dictionary<string, string>();
        // Non-string values are kept as their raw JSON text, so 5 becomes "5" and true becomes
        // "true", and Flag and Number still parse them.
        foreach (var property in document.RootElement.EnumerateObject())
            saved[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
        return saved;
    }

    /// <summary>읽지 못한 파일은 .bad 로 비켜 두고 바탕값으로 시작한다.</summary>
    private void SetAside()
    {
        try { File.Move(FilePath, FilePath + ".bad", true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("settings-bad " + Path.GetFileName(FilePath), ex); }
    }

    private void Save(T state)
    {
        var values = Write(state);
        // Set after Write, so it replaces any "schema" key that Write returned.
        values["schema"] = Schema.ToString(CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The temporary name is unique for each save, so two writers never share a temp file.
        var partial = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(partial, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            // The .bak is the file as it stood before this save. It is copied rather than moved,
            // so FilePath exists until the final Move replaces it.
            if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
            File.Move(partial, FilePath, true);
        }
        finally
        {
            // The temp file remains only when a step above failed. The exception still propagates.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>previous 에서 next 로 바뀐 값만 under 위에 얹는다.</summary>
    private static T Overlay(T under, T previous, T next)
    {
        // A record's clone method copies under before it is changed. A type without one has under
        // itself modified.
        var clone = typeof(T).GetMethod("<Clone>$");
        var result = (T)(clone?.Invoke(under, null) ?? under);
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Only settable, non-indexed public properties take part in the overlay.
            if (!property.CanWrite || property.GetIndexParameters().Length > 0) continue;
            var wanted = property.GetValue(next);
            // Equals compares strings and records by value but other reference types by reference,
            // so an equal yet distinct list counts as a change.
            if (!Equals(property.GetValue(previous), wanted)) property.SetValue(result, wanted);
        }
        return result;
    }

    protected static TValue? Json<TValue>(Dictionary<string, string> saved, string key) where TValue : class
    {
        // A key that is missing, blank or malformed yields null, and so does the JSON text "null".
        if (!saved.TryGetValue(key, out var text) || string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonSerializer.Deserialize<TValue>(text); }
        catch (JsonException) { return null; }
    }

    protected static bool Flag(Dictionary<string, string> saved, string key, bool fallback) =>
        saved.TryGetValue(key, out var text) && bool.TryParse(text, out var value) ? value : fallback;

    /// <summary>
    /// NaN and the infinities are rejected, so "Infinity" in the file reads as no value.
    /// </summary>
    protected static double? Number(Dictionary<string, string> saved, string key) =>
        saved.TryGetValue(key, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;

    /// <summary>숫자는 왕복을 잃지 않게 적는다.</summary>
    protected static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>창 자리 "X Y W H" — 읽지 못했거나 넓이가 없으면 null.</summary>
    public static (double x, double y, double w, double h)? ParseFrame(string? text)
    {
        var parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4) return null;
        var values = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i])) return null;
        // A zero or negative width or height rejects the frame, so "10 20 0 300" gives null. A
        // negative x or y is kept.
        return values[2] > 0 && values[3] > 0 ? (values[0], values[1], values[2], values[3]) : null;
    }

    public static string FormatFrame(double x, double y, double w, double h) => string.Join(' ', Text(x), Text(y), Text(w), Text(h));
}
