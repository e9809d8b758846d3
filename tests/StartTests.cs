/*
 * Finds the source tree by walking up from the test output until src/AX.csproj appears. One test
 * checks that each resource key the code and XAML ask for is defined, either in Theme.xaml or in
 * the file's own XAML. The other runs Program.SelfCheck with the package check option and reads
 * the JSON report it writes.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

public class StartTests
{
    /// <summary>
    /// Resolved once when the class is first used; if no ancestor holds src/AX.csproj, Parent
    /// becomes null and the walk throws.
    /// </summary>
    static readonly string Src = Path.Combine(Root(), "src");

    static string Root()
    {
        var here = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(here.FullName, "src", "AX.csproj"))) here = here.Parent!;
        return here.FullName;
    }

    /// <summary>
    /// Yields the chosen capture group of each regex match; group 1 suits patterns with one
    /// capture.
    /// </summary>
    static IEnumerable<string> Keys(string pattern, string text, int group = 1) =>
        Regex.Matches(text, pattern).Select(m => m.Groups[group].Value);

    [Fact]
    public void EveryResourceKeyTheSourcesLookUpIsDefined()
    {
        var theme = Keys("x:Key=\"([^\"]+)\"", File.ReadAllText(Path.Combine(Src, "AX", "Theme.xaml"))).ToHashSet();
        var missing = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
                     .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(file);
            // Three lookups count as uses: quoted strings inside any Resource(...) call, quoted
            // Icon.* names anywhere, and DynamicResource or StaticResource markup, whose key is
            // group 2.
            var used = Keys(@"Resource\(([^()]*)\)", text).SelectMany(args => Keys("\"([^\"]+)\"", args))
                .Concat(Keys("\"(Icon\\.[A-Za-z]+)\"", text))
                .Concat(Keys(@"\{(Dynamic|Static)Resource ([A-Za-z.]+)\}", text, 2));
            // The XAML a file belongs to (X.xaml for X.xaml.cs) may define its own keys.
            var xaml = file.EndsWith(".xaml.cs") ? file[..^3] : file;
            // A XAML file counts its own keys, as does X.xaml.cs through X.xaml; a plain .cs file
            // gets an empty set.
            var own = File.Exists(xaml) && xaml.EndsWith(".xaml") ? Keys("x:Key=\"([^\"]+)\"", File.ReadAllText(xaml)).ToHashSet() : [];
            // Misses are collected as file name and key so one failure lists them all.
            missing.AddRange(used.Where(key => !theme.Contains(key) && !own.Contains(key)).Select(key => $"{Path.GetFileName(file)}: {key}"));
        }
        Assert.Empty(missing);
    }

    [Fact]
    public void PackageCheckOptionReportsAMissingToolProgramAndExitsWithOne()
    {
        // Arguments without the check option make SelfCheck return null.
        Assert.Null(Program.SelfCheck(["picture.png"]));

        using var temp = new TempFolder();
        var report = temp.File("check.json");
        // The check first reads the start program's deps file; under the test host that is testhost's, which the
        // build does not write, so an empty one stands in for it.
        var deps = Path.Combine(AppContext.BaseDirectory, System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name + ".deps.json");
        // madeDeps records whether this test wrote the placeholder, so the finally block deletes
        // only its own file.
        var madeDeps = !File.Exists(deps);
        if (madeDeps) File.WriteAllText(deps, """{"targets":{}}""");
        // With the installed flag and no tool program present, the check returns 1 and writes a
        // report with ok false and a message naming the executable.
        try { Assert.Equal(1, Program.SelfCheck([Program.CheckOption, report, Program.InstalledFlag])); }
        finally { if (madeDeps) File.Delete(deps); }
        using var result = JsonDocument.Parse(File.ReadAllText(report));
        Assert.False(result.RootElement.GetProperty("ok").GetBoolean());
        Assert.Contains("실행 파일", result.RootElement.GetProperty("msg").GetString());
    }
}
