using System.Runtime.InteropServices;

namespace EVRARO;

/// <summary>
/// Aggregated Explorer notification.  Events are noted and collected here
/// so they can be handed to the shell in batches rather than as one
/// SHChangeNotify call per event.
/// </summary>
static class ShellNotify
{
    /// <summary>
    /// These are SHChangeNotify event ids.
    /// </summary>
    public const int Create = 2, Delete = 4, RemoveDir = 0x10, UpdateDir = 0x1000,
                     UpdateItem = 0x2000, AssocChanged = 0x08000000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int eventId, uint flags, string? item1, nint item2);

    const uint PathW = 0x5, FlushNoWait = 0x3000;

    static readonly object Gate = new();
    static readonly List<(int Event, string Path)> Pending = [];

    /// What a flush would hand to SHChangeNotify — the test seam for verifying
    /// the batching without the shell listening.
    internal static Action<int, string>? SentForTest { get; set; }

    public static void Note(int shellEvent, string path)
    {
        lock (Gate) Pending.Add((shellEvent, path));
    }

    /// Hands every pending event to the shell once, in the order of its last noting, then starts a new batch.
    public static void Flush()
    {
        List<(int Event, string Path)> batch;
        // Reverse, Distinct and Reverse keep each (event, path) once, at the place of its last
        // noting. For example, notes A, B, A flush as B, A.
        lock (Gate) { batch = Enumerable.Reverse(Pending).Distinct().Reverse().ToList(); Pending.Clear(); }
        // The shell calls run outside the lock, so Note callers never wait on them.
        foreach (var (shellEvent, path) in batch) Send(shellEvent, path);
    }

    static void Send(int shellEvent, string path)
    {
        if (SentForTest is { } sent) { sent(shellEvent, path); return; }
        // 0x5 | 0x3000 means a wide-char path, flushed without waiting. A null path passes flags
        // 0.
        SHChangeNotify(shellEvent, path is null ? 0 : PathW | FlushNoWait, path, 0);
    }
}
