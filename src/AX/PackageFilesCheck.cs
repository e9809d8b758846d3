/*
 * Self-test of a packaged build that writes a JSON report to reportPath and returns 0 on success
 * or 1 on the first failure. Run checks, in order, that every runtime assembly listed in the entry
 * assembly's deps.json is present and loads, that each packaged tool's executable exists, that
 * bundled ffmpeg and ffprobe run, that AXD's node runtime is present, and, for an installed build,
 * the installer-specific files. Any exception becomes an ok:false report carrying its message.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace AX;

public static class PackageFilesCheck
{
    public static int Run(string reportPath, bool installed)
    {
        try
        {
            var folder = AppContext.BaseDirectory;
            var package = AxPackage.Current;
            var assembly = Assembly.GetEntryAssembly() ?? throw new IOException("시작 어셈블리를 모른다");
            var loaded = LoadAll(folder, assembly.GetName().Name!);
            foreach (var tool in package.Tools)
            {
                // A tool missing from the tool table fails the same way as a missing executable.
                var own = ToolTable.FindOwn(tool);
                if (own is null || !File.Exists(ToolTable.ExePath(own)))
                {
                    throw new IOException($"꾸러미 {package.PackId} 의 {tool} 실행 파일이 도구 표 자리에 없다");
                }
            }

            var toolFiles = Directory.Exists(Path.Combine(folder, "tools"))
                ? Directory.GetFiles(Path.Combine(folder, "tools")).Select(Path.GetFileName).ToArray()
                : Array.Empty<string>();
            string? media = null;
            if (toolFiles.Contains("ffmpeg.exe", StringComparer.OrdinalIgnoreCase))
            {
                // Only the first output line of ffmpeg -version goes into the report; ffprobe is
                // run just to show it starts, and its output is dropped.
                media = MediaTools.RunAsync("ffmpeg", "-version").GetAwaiter().GetResult().Split('\n')[0];
                MediaTools.RunAsync("ffprobe", "-version").GetAwaiter().GetResult();
            }

            if (package.Tools.Contains("axd") && !File.Exists(Path.Combine(folder, "AXD", "node", "node.exe")))
            {
                throw new IOException("AXD 의 node 가 없다");
            }

            if (installed)
            {
                // An installed build must not carry the portable or dev marker files.
                foreach (var marker in new[] { "portable.mode", "dev.mode" })
                {
                    if (File.Exists(Path.Combine(folder, marker)))
                    {
                        throw new IOException("설치판 구성에 표시 파일(" + marker + ")이 남았다");
                    }
                }

                // A missing feed file reads as empty text, which fails the absolute-URI test, as
                // does any relative address.
                var feed = File.Exists(Path.Combine(folder, "update-feed.txt")) ? File.ReadAllText(Path.Combine(folder, "update-feed.txt")).Trim() : "";
                if (!Uri.TryCreate(feed, UriKind.Absolute, out _))
                {
                    throw new IOException("설치판의 업데이트 주소(update-feed.txt)가 없다");
                }

                if (!File.Exists(Path.Combine(folder, "Velopack.dll")))
                {
                    throw new IOException("설치판에 Velopack.dll 이 없다");
                }
            }

            File.WriteAllText(reportPath, JsonSerializer.Serialize(new
            {
                ok = true,
                installed,
                package = package.PackId,
                tools = package.Tools,
                libs = loaded,
                tool_files = toolFiles,
                ffmpeg = media,
                dotnet = Environment.Version.ToString()
            }));
            return 0;
        }
        catch (Exception exception)
        {
            // Only an IOException while writing the failure report is swallowed, and 1 is still
            // returned in that case.
            try
            {
                File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = false, msg = exception.Message }));
            }
            catch (IOException)
            {
            }

            return 1;
        }
    }

    private static int LoadAll(string folder, string entryName)
    {
        // Walks targets, then each library, then its runtime files from deps.json; each file is
        // looked up by bare file name directly in folder, ignoring any subpath.
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, entryName + ".deps.json")));
        var count = 0;
        foreach (var library in document.RootElement.GetProperty("targets").EnumerateObject())
        {
            foreach (var entry in library.Value.EnumerateObject())
            {
                if (!entry.Value.TryGetProperty("runtime", out var runtime))
                {
                    continue;
                }

                foreach (var file in runtime.EnumerateObject())
                {
                    var path = Path.Combine(folder, Path.GetFileName(file.Name));
                    if (!File.Exists(path))
                    {
                        throw new IOException("빠진 어셈블리: " + Path.GetFileName(file.Name));
                    }

                    AssemblyName name;
                    try
                    {
                        name = AssemblyName.GetAssemblyName(path);
                    }
                    catch (BadImageFormatException)
                    {
                        // A file that isn't a managed assembly, such as a native DLL, makes
                        // GetAssemblyName throw BadImageFormatException and is skipped without
                        // being counted.
                        continue;
                    }

                    // Loading each assembly shows it resolves; the returned count is reported as
                    // libs.
                    Assembly.Load(name);
                    count++;
                }
            }
        }

        return count;
    }
}
