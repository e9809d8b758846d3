using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AX;

// The thumbnail cache: stills per size stage, preview strips and what was learned of each file, kept under a key that
// changes when the file does. Pruned past its size limit, oldest first, and of what has not been used for a long time.
public static class ThumbStore
{
    // What is known of one file: its size and length, whether making a thumbnail failed, and whether it was still
    // being written when noted
    public struct Info(int width, int height, double seconds, bool failed, bool partial)
    {
        /// <summary>
        /// A mutable struct, so FindInfo hands out a copy; a change persists only through Note.
        /// </summary>
        public int Width { get; set; } = width;
        public int Height { get; set; } = height;
        public double Seconds { get; set; } = seconds;
        public bool Failed { get; set; } = failed;
        public bool Partial { get; set; } = partial;
    }

    static readonly object Gate = new();
    static string _cache = CacheIn(DefaultFolder);
    static long _limit = ExplorerLook.CacheLimitDefault;
    static long _writtenSinceCheck;
    static bool _pruned;

    public static string DefaultFolder => Path.Combine(SettingsFolder.Default, "thumbs");

    // How long a move's stragglers are given before they are taken into the new cache
    public static TimeSpan SettleAfterMove { get; } = TimeSpan.FromSeconds(3);

    // The cache itself inside a chosen thumbnail folder
    public static string CacheIn(string folder) => Path.Combine(folder, "cache");

    static string Cache { get { lock (Gate) return _cache; } }

    // Pruned when the folder or the limit changes, and once a run: settings are read again on every save
    public static void Configure(string? folder, double limitGb)
    {
        // A non-finite limit falls back to 2 GB, then is clamped to the allowed range.
        var gb = Math.Clamp(double.IsFinite(limitGb) ? limitGb : 2, ExplorerLook.CacheLimitMinGb, ExplorerLook.CacheLimitMaxGb);
        var cache = CacheIn(folder ?? DefaultFolder);
        // 1073741824 bytes is 2^30 per GB; 2 GB gives 2147483648.
        var limit = (long)(gb * 1073741824);
        lock (Gate)
        {
            // The first call always goes on to prune; later calls prune only when the folder or
            // limit changed.
            if (_pruned && cache == _cache && limit == _limit) return;
            _cache = cache;
            _limit = limit;
            _writtenSinceCheck = 0;
            _pruned = true;
        }
        // Pruned on the thread pool, outside the lock.
        _ = Task.Run(Prune);
    }

    // Changes when the file is changed, moved or renamed, and when the thumbnail rule changes
    public static string Key(FileInfo file) => KeyFor(file.FullName, file.Length, file.LastWriteTimeUtc);

    static string KeyFor(string path, long length, DateTime written)
    {
        // The path is upper-cased so case-only differences give one key. A new ThumbRule changes
        // every key, which leaves all old entries to pruning.
        var text = string.Join('|', ExplorerLook.ThumbRule, Path.GetFullPath(path).ToUpperInvariant(), length, written.ToUniversalTime().Ticks);
        // The first 40 hex characters of the SHA-256, lower case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..40].ToLowerInvariant();
    }

    /// <summary>
    /// The first two hex characters name a subfolder, so entries spread over at most 256 folders.
    /// </summary>
    static string Entry(string key, string ending) => Path.Combine(Cache, key[..2], key + ending);

    internal static string StillPath(string key, int stage) => Entry(key, $".{stage}.jpg");

    public static string StripPath(string key) => Entry(key, ".strip.jpg");

    public static string? FindStrip(string key)
    {
        var path = StripPath(key);
        return File.Exists(path) ? Touch(path) : null;
    }

    public static Info? FindInfo(string key)
    {
        try
        {
            var path = Entry(key, ".info");
            if (!File.Exists(path)) return null;
            var parts = File.ReadAllText(path).Split(' ');
            // Exactly five space-separated fields, as Note writes them; anything else is treated
            // as unknown.
            return parts.Length == 5
                   && int.TryParse(parts[0], CultureInfo.InvariantCulture, out var width)
                   && int.TryParse(parts[1], CultureInfo.InvariantCulture, out var height)
                   && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                   && bool.TryParse(parts[3], out var failed) && bool.TryParse(parts[4], out var partial)
                ? new Info(width, height, seconds, failed, partial)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Note(string key, Info info) =>
        Put(Entry(key, ".info"), Encoding.ASCII.GetBytes(string.Join(' ', info.Width.ToString(CultureInfo.InvariantCulture),
            info.Height.ToString(CultureInfo.InvariantCulture), info.Seconds.ToString("R", CultureInfo.InvariantCulture), info.Failed, info.Partial)));

    public static void Write(string key, int stage, byte[] jpeg) => Put(StillPath(key, stage), jpeg);

    // Written beside its place and moved there whole; a full cache is pruned in the background
    static void Put(string path, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temp name per write, so concurrent writers of one entry never share a file.
            var partial = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(partial, bytes);
            // With overwrite, a reader sees either the old entry or the new one whole.
            File.Move(partial, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashGuard.Log("thumb-write", ex);
            // A failed write is not counted toward pruning.
            return;
        }
        bool check;
        lock (Gate)
        {
            _writtenSinceCheck += bytes.Length;
            // A prune is started after every twentieth of the limit written: about 107 MB at 2 GB.
            // The reset happens under the lock, so only one writer starts it.
            check = _writtenSinceCheck > _limit / 20;
            if (check) _writtenSinceCheck = 0;
        }
        if (check) _ = Task.Run(Prune);
    }

    // Marks a cached file as used, so pruning takes it last
    internal static string Touch(string path)
    {
        try { File.SetLastAccessTimeUtc(path, DateTime.UtcNow); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return path;
    }

    static List<FileInfo> Files(string folder)
    {
        // Any failure while listing gives an empty list, not a partial one.
        try { return Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).ToList() : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    public static long SizeBytes() => Files(Cache).Sum(f => f.Length);

    // Removes every entry and says how many bytes went
    public static long Clear()
    {
        // Only bytes actually deleted are counted; the folders stay.
        long removed = 0;
        foreach (var file in Files(Cache))
        {
            try
            {
                var length = file.Length;
                file.Delete();
                removed += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    // What was written into the old cache during a move is taken into the new one, and the old one goes
    public static void Absorb(string from, string to)
    {
        foreach (var file in Files(from))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file.FullName));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // An entry already in the new cache wins, and the old copy is dropped.
                if (File.Exists(target)) file.Delete();
                else file.MoveTo(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("thumb-absorb", ex); }
        }
        // Removed recursively only when no files remain, so only empty subfolders go with it.
        try { if (Directory.Exists(from) && Files(from).Count == 0) Directory.Delete(from, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // The entries of a renamed file follow it: a rename keeps its length and time, so the old key is known
    public static void Carry(string from, string to)
    {
        // After the rename the file is usually at to; from covers a call made before it moves.
        var file = new FileInfo(File.Exists(to) ? to : from);
        if (!file.Exists) return;
        var old = KeyFor(from, file.Length, file.LastWriteTimeUtc);
        var now = KeyFor(to, file.Length, file.LastWriteTimeUtc);
        // The keys match when the paths differ only in case.
        if (old == now) return;
        var folder = Path.GetDirectoryName(Entry(old, ""))!;
        if (!Directory.Exists(folder)) return;
        foreach (var entry in Directory.GetFiles(folder, old + ".*"))
        {
            // The ending is kept: "<old>.256.jpg" becomes "<now>.256.jpg".
            var target = Entry(now, Path.GetFileName(entry)[old.Length..]);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(entry, target, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("thumb-carry", ex); }
        }
    }

    // Drops what has not been used for CacheIdleDays, then, past the limit, the least recently used down to CachePruneRatio of it
    static void Prune()
    {
        long limit;
        lock (Gate) limit = _limit;
        // Least recently used first.
        var files = Files(Cache).OrderBy(Used).ToList();
        var total = files.Sum(f => f.Length);
        var idle = DateTime.UtcNow.AddDays(-ExplorerLook.CacheIdleDays);
        // When under the limit there is no size goal, and only idle entries go.
        var goal = total > limit ? (long)(limit * ExplorerLook.CachePruneRatio) : long.MaxValue;
        foreach (var file in files)
        {
            // Sorted by use, so once one file is both recent and within the goal, all later ones
            // are too. A file that fails to delete leaves total unchanged, so more files are
            // taken.
            if (Used(file) >= idle && total <= goal) break;
            try
            {
                var length = file.Length;
                file.Delete();
                total -= length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The later of the two, so a freshly written entry counts as used.
    /// </summary>
    static DateTime Used(FileInfo file) => file.LastAccessTimeUtc > file.LastWriteTimeUtc ? file.LastAccessTimeUtc : file.LastWriteTimeUtc;
}
