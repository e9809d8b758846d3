namespace AX;

/// <summary>The settings window's pages; a host offers only the ones it has features for.</summary>
public enum SettingsPage
{
    /// <summary>
    /// Every host has this page; ShowPage falls back to it for a page that was not offered.
    /// </summary>
    Shortcuts,
    Storage,
    Recording,
    Devices,
    Thumbs,
    About,
    Tool,
}
