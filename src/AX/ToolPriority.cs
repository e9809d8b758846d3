namespace AX;

// How hard an outside tool may press on the machine: background work gives way to what the user is doing
public enum ToolPriority
{
    /// <summary>
    /// Normal is the enum's zero value, so it is the default.
    /// </summary>
    Normal,
    ForBackgroundWork,
}
