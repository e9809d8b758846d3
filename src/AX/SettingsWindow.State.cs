using System.Windows;

namespace AX;

public partial class SettingsWindow
{
    /// <summary>
    /// Told that common settings changed without a signal to the other tools: every open
    /// settings window reads the page it shows again.
    /// </summary>
    public static void NotifyState()
    {
        if (Application.Current is not { } app)
        {
            return;
        }
        // Dispatched, so it may be called from any thread. Windows already closed are skipped.
        app.Dispatcher.BeginInvoke(() =>
        {
            foreach (var window in app.Windows.OfType<SettingsWindow>().Where(w => !w._closed))
            {
                window.ReloadShownPage();
            }
        });
    }

    /// <summary>
    /// Only Storage, Recording, Thumbs and About are read again here. The Shortcuts, Devices and
    /// Tool pages keep what they show.
    /// </summary>
    private void ReloadShownPage()
    {
        if (NavStorage.IsChecked == true) LoadStorage();
        if (NavRecording.IsChecked == true) LoadRecording();
        if (NavThumbs.IsChecked == true) LoadThumbs();
        if (NavAbout.IsChecked == true) LoadAbout();
    }
}
