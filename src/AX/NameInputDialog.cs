using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AX;

public sealed partial class NameInputDialog : Window
{
    private readonly System.Windows.Controls.TextBox _name;
    private readonly System.Windows.Controls.TextBlock _error;

    public string? Result { get; private set; }

    /// <summary>
    /// Returns the trimmed, validated name only when the dialog closed through OK; Cancel or
    /// closing the window yields null.
    /// </summary>
    public static string? Ask(Window? owner, string title, string? note, string current, string? keepExtension = null)
    {
        var dialog = new NameInputDialog(owner!, title, note, current, keepExtension);
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private void Apply()
    {
        var value = _name.Text.Trim();
        var why = MediaFolders.WhyNotAName(value);
        // On a rejected name the message is shown and the dialog stays open, so the user can
        // correct the text.
        if (why is not null)
        {
            _error.Text = why;
            _error.Visibility = Visibility.Visible;
            return;
        }

        Result = value;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Name_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marked handled so Enter goes no further than this validation.
        e.Handled = true;
        Apply();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
        => Apply();

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _name.Focus();
        // Selecting the existing text lets typing replace the current name at once.
        _name.SelectAll();
    }
}
