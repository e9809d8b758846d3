using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EVRARO;

/// <summary>One keystroke a user can bind: modifiers + key, readable
/// back in the same form ("Ctrl+Backspace").</summary>
public readonly record struct ShortcutKey(ModifierKeys Modifiers, Key Key)
{
    /// <summary>
    /// Returns false with shortcut left at default for null, empty or malformed text. Every token
    /// but the last must name a modifier.
    /// </summary>
    public static bool TryParse(string text, out ShortcutKey shortcut)
    {
        shortcut = default;
        // Spaces around '+' are ignored, so "Ctrl + S" equals "Ctrl+S". Because '+' is the
        // separator, a '+' key cannot be written.
        var tokens = (text ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        var modifiers = ModifierKeys.None;
        foreach (var token in tokens[..^1])
        {
            var modifier = token.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModifierKeys.Control,
                "shift"            => ModifierKeys.Shift,
                "alt"              => ModifierKeys.Alt,
                _                  => ModifierKeys.None
            };
            // An unknown or repeated modifier fails the whole parse, so "Ctrl+Ctrl+S" is refused
            // rather than read as Ctrl+S.
            if (modifier == ModifierKeys.None || modifiers.HasFlag(modifier)) return false;
            modifiers |= modifier;
        }
        var last = tokens[^1];
        // The display names are searched first, so "←", "Esc" and "PrtSc" written by ToString
        // parse back.
        var named = Array.Find(Names, n => string.Equals(n.Name, last, StringComparison.OrdinalIgnoreCase));
        Key key;
        // When Find finds nothing it returns a default tuple, whose Name is null.
        if (named.Name is not null) key = named.Key;
        else if (last.Length == 1 && char.IsDigit(last[0])) key = Key.D0 + (last[0] - '0');
        else if (!Enum.TryParse(last, true, out key)) return false;
        // Parsing succeeds only for keys IsBindable accepts, so a bare "Shift" is refused.
        if (!IsBindable(key)) return false;
        shortcut = new ShortcutKey(modifiers, key);
        return true;
    }

    /// <summary>Keys worth binding: everything except no key at all, the
    /// bare modifier, lock and Windows/menu keys, and the IME, system and
    /// dead-character placeholders.</summary>
    public static bool IsBindable(Key key) => key is not (
        Key.None or Key.CapsLock or Key.KanaMode or Key.KanjiMode
        or Key.LWin or Key.RWin or Key.Apps
        or (>= Key.NumLock and <= Key.RightAlt)
        or Key.ImeProcessed or Key.System or Key.DeadCharProcessed);

    /// <summary>True when Tab was pressed inside a text box without Ctrl, so that
    /// Tab can be left to insert a tab rather than firing a shortcut.</summary>
    public static bool IsTextTab(KeyEventArgs e) =>
        e.Key == Key.Tab &&
        (Keyboard.Modifiers & ModifierKeys.Control) == 0 &&
        Keyboard.FocusedElement is TextBoxBase;

    /// <summary>
    /// Parsing and ToString share this table. Find takes the first match, so each key and each name
    /// should appear once.
    /// </summary>
    static readonly (Key Key, string Name)[] Names =
    [
        (Key.Back, "Backspace"), (Key.Left, "←"), (Key.Right, "→"), (Key.Up, "↑"), (Key.Down, "↓"),
        (Key.PageUp, "PageUp"), (Key.PageDown, "PageDown"), (Key.Enter, "Enter"), (Key.Escape, "Esc"),
        (Key.OemOpenBrackets, "["), (Key.OemCloseBrackets, "]"), (Key.PrintScreen, "PrtSc"),
        (Key.OemComma, ","), (Key.OemPeriod, ".")
    ];

    /// True when the keystroke can also serve as the system-wide hotkey.
    public bool CanBeGlobal => HotkeyBinding.TryParse(ToString(), out _);

    public bool Matches(KeyEventArgs e)
    {
        // With Alt held the real key arrives in SystemKey, and under an IME in ImeProcessedKey.
        // Both are unwrapped before comparing.
        var key = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, _ => e.Key };
        // Modifiers must match exactly, so Ctrl+Shift+S does not fire a Ctrl+S binding.
        return Same(key, Key) && Keyboard.Modifiers == Modifiers;
    }

    /// A number-row binding also matches the same digit on the numeric keypad.
    static bool Same(Key pressed, Key wanted) =>
        pressed == wanted || wanted is >= Key.D0 and <= Key.D9 && pressed == Key.NumPad0 + (wanted - Key.D0);

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift, whatever order was parsed. Digits
    /// print as "5", not "D5", so the text parses back.
    /// </summary>
    public override string ToString()
    {
        var key = Key;
        return
        (Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") +
        (Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "") +
        (Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") +
        (Array.Find(Names, n => n.Key == key) is { Name: { } name } ? name :
            Key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (Key - Key.D0))).ToString() : Key.ToString());
    }
}
