/*
 * Checks how ShortcutKey parses and formats chords, which chords may be registered system-wide,
 * the flags and key code HotkeyBinding produces, and the clash rule and defaults of the Shortcuts
 * table.
 */
using System.Windows.Input;

public class ShortcutTests
{
    /// <summary>
    /// Any letter case, any modifier order and the Control alias are accepted; ToString writes
    /// Ctrl, Alt, Shift in that order, and reparsing the text yields an equal key.
    /// </summary>
    [Theory]
    [InlineData("ctrl+shift+a", "Ctrl+Shift+A")]
    [InlineData("Shift+Alt+1", "Alt+Shift+1")]
    [InlineData("Control+Backspace", "Ctrl+Backspace")]
    public void ParsesAndFormatsOneForm(string typed, string shown)
    {
        Assert.True(ShortcutKey.TryParse(typed, out var key));
        Assert.Equal(shown, key.ToString());
        Assert.True(ShortcutKey.TryParse(shown, out var back));
        Assert.Equal(key, back);
    }

    /// <summary>
    /// Refused: empty text, a repeated modifier, a modifier used as the main key, and an unknown
    /// key name.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Ctrl+A")]
    [InlineData("Ctrl+LeftShift")]
    [InlineData("Ctrl+NoSuchKey")]
    public void RefusesWhatCannotBeBound(string typed) => Assert.False(ShortcutKey.TryParse(typed, out _));

    /// <summary>
    /// A plain letter cannot be global, but function keys, PrtSc and chords with a modifier can.
    /// </summary>
    [Theory]
    [InlineData("F5", true)]
    [InlineData("PrtSc", true)]
    [InlineData("Ctrl+A", true)]
    [InlineData("A", false)]
    public void OnlyFKeysPrintScreenOrModifiedChordsCanBeGlobal(string text, bool global)
    {
        Assert.True(ShortcutKey.TryParse(text, out var key));
        Assert.Equal(global, key.CanBeGlobal);
    }

    [Fact]
    public void GlobalBindingCarriesRegisterHotKeyFlags()
    {
        // Modifiers hold RegisterHotKey-style flags, and Vk is the Win32 virtual-key code WPF maps
        // Key.F9 to.
        Assert.True(HotkeyBinding.TryParse("Ctrl+Shift+F9", out var binding));
        Assert.Equal(HotkeyBinding.ModControl | HotkeyBinding.ModShift, binding.Modifiers);
        Assert.Equal((uint)KeyInterop.VirtualKeyFromKey(Key.F9), binding.Vk);
    }

    [Fact]
    public void DifferentFunctionsClashAndDefaultsAreDistinct()
    {
        // Clash holds for two different known ids and not for the same id or an unknown one; the
        // defaults must also be unique, already canonical, and global-capable for GlobalOnes.
        Assert.True(Shortcuts.Clash("session.shot", "session.edit"));
        Assert.True(Shortcuts.Clash("shot.capture", "inspector.panel"));
        Assert.False(Shortcuts.Clash("session.shot", "session.shot"));
        Assert.False(Shortcuts.Clash("session.shot", "no.such.id"));
        Assert.Equal(Shortcuts.All.Count, Shortcuts.All.Select(d => d.Default).Distinct().Count());
        Assert.All(Shortcuts.All, d => Assert.True(ShortcutKey.TryParse(d.Default, out var k) && k.ToString() == d.Default, d.Id));
        Assert.All(Shortcuts.GlobalOnes, d => Assert.True(ShortcutKey.TryParse(d.Default, out var k) && k.CanBeGlobal, d.Id));
    }
}
