/*
 * Checks that global hotkeys come from the shortcut table. The default gives PrtSc with no
 * modifiers, and a user override is normalised to "Ctrl+Shift+S" with its modifier flags. An
 * unparsable override falls back to the default key.
 */
using System.Windows.Input;

public class HotkeysTests
{
    [Fact]
    public void BindingsAndKeysComeFromTheShortcutTable()
    {
        var capture = Shortcuts.Find("shot.capture")!;
        var defaults = new Dictionary<string, string>();
        Assert.Equal("PrtSc", GlobalHotkeys.KeyOf(capture, defaults));
        var (binding, id) = Assert.Single(GlobalHotkeys.Bindings(defaults, recordKeys: false));
        Assert.Equal("shot.capture", id);
        Assert.Equal((uint)KeyInterop.VirtualKeyFromKey(Key.PrintScreen), binding.Vk);
        Assert.Equal(0u, binding.Modifiers);

        var changed = new Dictionary<string, string> { ["shot.capture"] = "shift+ctrl+s" };
        Assert.Equal("Ctrl+Shift+S", GlobalHotkeys.KeyOf(capture, changed));
        Assert.Equal(HotkeyBinding.ModControl | HotkeyBinding.ModShift, GlobalHotkeys.Bindings(changed, recordKeys: true).Single().Binding.Modifiers);

        var local = new Dictionary<string, string> { ["shot.capture"] = "A" };
        Assert.Equal("A", GlobalHotkeys.KeyOf(capture, local));
        // A plain "A" is still reported as the key, but Bindings registers nothing for it.
        Assert.Empty(GlobalHotkeys.Bindings(local, recordKeys: false));

        Assert.Equal("PrtSc", GlobalHotkeys.KeyOf(capture, new Dictionary<string, string> { ["shot.capture"] = "Hyper+Q" }));
    }
}
