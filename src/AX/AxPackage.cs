using System.IO;

namespace AX;

/// <summary>AX 설치 하나 — 모든 도구를 묶은 EVRARO 꾸러미, 또는 도구 하나짜리 EVRARO.AXI 같은 꾸러미. Velopack 은 꾸러미마다
/// LocalApplicationData\꾸러미 id 에 설치하고 프로그램은 그 안의 current 에 둔다. 설치마다 설정 폴더의 installs 에 제 기록을 남겨
/// 다른 설치가 서로를 안다.</summary>
public sealed class AxPackage
{
    public const string BundleId = "EVRARO";

    private AxPackage(string packId, string root)
    {
        PackId = packId;
        Root = root;
        IsBundle = string.Equals(packId, BundleId, StringComparison.OrdinalIgnoreCase);
        var tool = IsBundle ? null : ToolTable.Find(packId[(packId.LastIndexOf('.') + 1)..]);
        Tools = IsBundle || tool is null ? ToolTable.All.Select(t => t.Id).ToList() : [tool.Id];
        Title = IsBundle || tool is null ? "EVRARO Tools" : tool.Label + " " + tool.Name;
        MainExe = IsBundle || tool is null ? "AXTools.exe" : tool.Id + ".exe";
    }

    public static AxPackage Current { get; } = Detect();

    /// <summary>Velopack 이 설치한 곳 — current 폴더를 품은 폴더. 설치판이 아니면 프로그램 폴더.</summary>
    public static string InstallRoot => Current.Root;

    /// <summary>이 설치의 파일 이름 꼬리 — 묶음은 "", 도구 하나짜리는 ".AXI" 처럼.</summary>
    public static string Suffix => Current.InstallSuffix;

    public string PackId { get; }

    public string Root { get; }

    public bool IsBundle { get; }

    public string Title { get; }

    public string MainExe { get; }

    public IReadOnlyList<string> Tools { get; }

    /// <summary>이 꾸러미의 꼬리 — 그 설치의 파일 이름과 파이프 이름에 붙는다.</summary>
    public string InstallSuffix => PackId.Length > BundleId.Length ? PackId[BundleId.Length..] : "";

    private static string InstallsFolder => Path.Combine(SettingsFolder.Default, "installs");

    private static AxPackage Detect()
    {
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var installed = string.Equals(Path.GetFileName(folder), "current", StringComparison.OrdinalIgnoreCase) && Directory.GetParent(folder) is not null;
        var root = installed ? Directory.GetParent(folder)!.FullName : folder;
        if (installed) return new AxPackage(Path.GetFileName(root), root);
        var tool = ToolTable.Find(Path.GetFileNameWithoutExtension(Environment.ProcessPath));
        return new AxPackage(tool is null || File.Exists(Path.Combine(folder, "AXTools.exe")) ? BundleId : BundleId + "." + tool.Label, root);
    }

    internal static AxPackage Of(string packId, string root) => new(packId, root);

    /// <summary>이 설치를 installs 에 적는다 — 설치 · 업데이트 뒤와 시작할 때.</summary>
    public static void Record()
    {
        try
        {
            Directory.CreateDirectory(InstallsFolder);
            File.WriteAllText(Path.Combine(InstallsFolder, Current.PackId + ".txt"), Current.Root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashGuard.Log("package-record", ex);
        }
    }

    /// <summary>아직 설치되어 있는 다른 AX 설치 — 기록이 가리키는 곳에 current 가 남은 것만.</summary>
    public static IReadOnlyList<AxPackage> OtherInstalls()
    {
        var found = new List<AxPackage>();
        try
        {
            if (!Directory.Exists(InstallsFolder)) return found;
            foreach (var file in Directory.GetFiles(InstallsFolder, "*.txt"))
            {
                var packId = Path.GetFileNameWithoutExtension(file);
                var root = File.ReadAllText(file).Trim();
                if (string.Equals(packId, Current.PackId, StringComparison.OrdinalIgnoreCase) || root.Length == 0
                    || !Directory.Exists(Path.Combine(root, "current"))) continue;
                found.Add(new AxPackage(packId, root));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashGuard.Log("package-others", ex);
        }
        return found;
    }

    /// <summary>이 설치를 지울 때 함께 치울 도구 — 다른 설치가 아직 가진 도구는 남긴다.</summary>
    public static IReadOnlyList<string> ToolsToClean(IReadOnlyList<AxPackage> others) =>
        Current.Tools.Where(tool => !others.Any(o => o.Tools.Contains(tool, StringComparer.OrdinalIgnoreCase))).ToList();
}
