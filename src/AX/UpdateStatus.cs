/*
 * Holds one status snapshot as an immutable positional record compared by value.
 */
namespace AX;

/// <summary>
/// Only Stage and Current are required; Percent defaults to 0 and is not range-checked.
/// </summary>
public sealed record UpdateStatus(UpdateStage Stage, string Current, string? Target = null, int Percent = 0, string? Problem = null, string? Notes = null);
