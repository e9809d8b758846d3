/*
 * Saves, lists, loads, deletes, exports and imports named panel layouts for one tool as indented
 * JSON files that wrap the panels object with the tool id, a format version and the display name.
 * Every name-based call goes through PathOf, which validates with NameProblem and maps the trimmed
 * name to a file in Folder. Write and Read define the shared file format, and Read rejects
 * documents written for another tool.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AX;

public sealed class LayoutStore
{
    public const string Extension = ".axlayout";

    public const int Version = 1;

    public LayoutStore(string tool, string? folder = null)
    {
        Tool = tool;
        // Without a folder, layouts go under SettingsFolder.Default/layouts/<tool>.
        Folder = folder ?? Path.Combine(SettingsFolder.Default, "layouts", tool);
    }

    public string Tool { get; }

    public string Folder { get; }

    public IReadOnlyList<string> Names()
    {
        if (!Directory.Exists(Folder))
        {
            return Array.Empty<string>();
        }

        // Returns file names without the extension, sorted case-insensitively by current culture;
        // a missing folder yields an empty list instead of an exception.
        return Directory.EnumerateFiles(Folder, "*" + Extension).Select(Path.GetFileNameWithoutExtension).OfType<string>().Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public bool Exists(string name)
        => File.Exists(PathOf(name));

    /// <summary>
    /// Returns a Korean message for the first rule that fails, or null when the name is usable.
    /// Length and the trailing dot are judged on the trimmed name, so "  plan. " fails for its dot,
    /// while invalid characters are checked on the raw text.
    /// </summary>
    public static string? NameProblem(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "이름을 적어 주세요";
        }

        if (name.Trim().Length > 60)
        {
            return "이름은 60자까지입니다";
        }

        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return "이름에 \\ / : * ? \" < > | 는 쓸 수 없습니다";
        }

        return name.Trim().EndsWith('.') ? "이름 끝에 점(.)은 쓸 수 없습니다" : null;
    }

    public void Save(string name, JsonObject panels)
        => Write(PathOf(name), name.Trim(), panels);

    /// <summary>
    /// A missing, unreadable or malformed file gives null, but an invalid name still throws
    /// ArgumentException from PathOf.
    /// </summary>
    public JsonObject? Load(string name)
    {
        try
        {
            return Read(PathOf(name)).Panels;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    public void Remove(string name)
    {
        var path = PathOf(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public int RemoveAll()
    {
        var names = Names();
        foreach (var name in names)
        {
            Remove(name);
        }

        // The count is of names found before deleting, not of files actually deleted.
        return names.Count;
    }

    public void Export(string path, string name, JsonObject panels)
        => Write(path, name, panels);

    public string? Import(string path, Func<string, bool>? overwrite = null)
    {
        var (name, panels) = Read(path);
        // An embedded name that is absent or fails NameProblem is replaced by the file's own name,
        // so importing "b.axlayout" with a blank name saves it as "b". The second check catches a
        // file name that is itself unusable.
        name = NameProblem(name) is null ? name! : Path.GetFileNameWithoutExtension(path);
        var problem = NameProblem(name);
        if (problem is not null)
        {
            throw new InvalidDataException(problem);
        }

        // With no overwrite callback an existing layout is replaced silently; a callback returning
        // false cancels the import and yields null.
        if (Exists(name) && overwrite is not null && !overwrite(name))
        {
            return null;
        }

        Save(name, panels);
        return name.Trim();
    }

    private string PathOf(string name)
    {
        var problem = NameProblem(name);
        return problem is null ? Path.Combine(Folder, name.Trim() + Extension) : throw new ArgumentException(problem, nameof(name));
    }

    private void Write(string path, string name, JsonObject panels)
    {
        var document = new JsonObject
        {
            ["tool"] = Tool,
            ["version"] = Version,
            ["name"] = name,
            ["panels"] = panels.DeepClone()
        };

        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Writing to a .tmp file and then moving it over the target means a failure mid-write
        // leaves the old layout in place.
        var partial = path + ".tmp";
        File.WriteAllText(partial, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(partial, path, true);
    }

    private (string? Name, JsonObject Panels) Read(string path)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            throw new InvalidDataException("레이아웃 파일이 아닙니다(JSON 을 읽지 못함)");
        }

        if (node is not JsonObject document || document["panels"] is not JsonObject panels)
        {
            throw new InvalidDataException("레이아웃 파일이 아닙니다(panels 칸 없음)");
        }

        // A missing or non-string tool becomes null, which never equals Tool, so such files are
        // rejected too.
        var tool = (document["tool"] as JsonValue)?.TryGetValue<string>(out var value) == true ? value : null;
        if (!string.Equals(tool, Tool, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"다른 도구의 레이아웃입니다({tool ?? "도구 없음"} · 이 도구는 {Tool.ToUpperInvariant()})");
        }

        return ((document["name"] as JsonValue)?.TryGetValue<string>(out var named) == true ? named : null, (JsonObject)panels.DeepClone());
    }
}
