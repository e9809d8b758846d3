/*
 * Lets callers wait asynchronously until no recording is running and, if asked, no update window
 * is open, counted through paired UpdateOpened and UpdateClosed calls.
 */
namespace AX;

public static class ModalQuiet
{
    internal static TimeSpan Poll { get; set; } = TimeSpan.FromSeconds(1);

    private static int _updateWindows;

    public static int UpdateWindows => Volatile.Read(ref _updateWindows);

    internal static void UpdateOpened()
        => Interlocked.Increment(ref _updateWindows);

    internal static void UpdateClosed()
        => Interlocked.Decrement(ref _updateWindows);

    public static async Task WaitAsync(bool alsoUpdate, CancellationToken token = default)
    {
        // Rechecks once per Poll interval; cancelling the token ends the wait with an exception
        // from Task.Delay.
        while (ToolState.IsRecording || (alsoUpdate && UpdateWindows > 0))
        {
            await Task.Delay(Poll, token).ConfigureAwait(false);
        }
    }
}
