using System.IO;
using System.Linq;

namespace AX;

/// <summary>An upgrade from an app that kept its data in the install folder would delete it. The data of the newest older
/// copy (Velopack's staging folder or a sibling install) is moved into the per-user AXD folder, renamed where a part is already there.</summary>
internal static class AxdRescue
{
    /// <summary>
    /// Per-user target that an upgrade does not touch; rescued parts from older copies land here.
    /// </summary>
    public static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AX", "AXD");

    public static void FromBackup()
    {
        foreach (var axd in OldAxdFolders())
        {
            // Empty or absent parts are skipped, so an old folder with nothing in it is passed
            // over for the next one.
            List<string> found = new[] { "data", "logs", "download" }
                .Where(part => Directory.Exists(Path.Combine(axd, part)) && Directory.EnumerateFileSystemEntries(Path.Combine(axd, part)).Any())
                .ToList();
            if (found.Count == 0) continue;
            Directory.CreateDirectory(Home);
            // One stamp per rescue, so all parts moved together carry the same suffix.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            foreach (var part in found)
                Directory.Move(Path.Combine(axd, part), part == "download" ? Path.Combine(Home, "rescued-download-" + stamp)
                    : Directory.Exists(Path.Combine(Home, part)) ? Path.Combine(Home, part + "-rescued-" + stamp) : Path.Combine(Home, part));
            // Only the newest folder that had something is rescued; older ones are left where they
            // are.
            break;
        }
    }

    private static IEnumerable<string> OldAxdFolders()
    {
        var root = AppUpdate.InstallRoot();
        var candidates = new List<DirectoryInfo>();
        var staging = new DirectoryInfo(Path.Combine(root, "packages", "VelopackTemp"));
        if (staging.Exists)
            candidates.AddRange(staging.GetDirectories().Select(d => new DirectoryInfo(Path.Combine(d.FullName, "AXD"))));
        var parent = Directory.GetParent(root);
        if (parent is { Exists: true })
            candidates.AddRange(parent.GetDirectories(Path.GetFileName(root) + ".*")
                .Where(d => !string.Equals(d.FullName.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                .Select(d => new DirectoryInfo(Path.Combine(d.FullName, "current", "AXD"))));
        // Newest first by the write time of the folder holding AXD.
        return candidates.Where(d => d.Exists)
            .OrderByDescending(d => d.Parent?.LastWriteTimeUtc ?? d.LastWriteTimeUtc)
            .Select(d => d.FullName);
    }
}
