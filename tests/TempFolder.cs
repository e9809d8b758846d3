using System.IO;
using System.Runtime.CompilerServices;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>The per-user data folder (SettingsFolder.Default's parent) is a temporary one for the whole run, so no test
    /// writes or prunes the real AX folder.</summary>
    [ModuleInitializer]
    internal static void KeepUserDataInATempFolder()
    {
        // This runs before any test, and the folder is deleted at exit.
        var home = Directory.CreateTempSubdirectory("ax-home-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch (IOException) { } };
    }

    public string Path { get; } = Directory.CreateTempSubdirectory("ax-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // An IOException is ignored, so a file still held open does not fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
