namespace AX;

public static class UpdateWait
{
    /// <summary>Polls <paramref name="waitReason"/> until it returns nothing; <paramref name="say"/> gets the
    /// reason and how long it has lasted.</summary>
    public static async Task UntilClearAsync(Func<Task<string?>> waitReason, Action<string, TimeSpan> say, CancellationToken token)
    {
        // Fixed at the start, so say gets the total wait, not the time since the last poll.
        var since = DateTime.UtcNow;
        while (await waitReason().ConfigureAwait(false) is { } reason)
        {
            say(reason, DateTime.UtcNow - since);
            // Cancellation is only seen here, and throws.
            await Task.Delay(2000, token).ConfigureAwait(false);
        }
    }
}
