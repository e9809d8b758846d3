using System.Windows.Input;

namespace EVRARO;

/// <summary>A chord RegisterHotKey can take: an F key or Print Screen on its own, or any bindable
/// key held with Ctrl, Alt or Shift. Modifiers are RegisterHotKey's MOD_* flags, Vk the virtual key.</summary>
public readonly record struct HotkeyBinding(uint Modifiers, uint Vk, ShortcutKey Chord)
{
    public const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000;

    public static bool TryParse(string text, out HotkeyBinding binding)
    {
        binding = default;
        if (!ShortcutKey.TryParse(text, out var key)) return false;
        // Only F1–F24 and Print Screen may stand alone. Every other key needs at least one
        // modifier.
        var alone = key.Key is (>= Key.F1 and <= Key.F24) or Key.PrintScreen;
        if (key.Modifiers == ModifierKeys.None && !alone) return false;
        var vk = KeyInterop.VirtualKeyFromKey(key.Key);
        // VirtualKeyFromKey gives 0 for keys with no virtual key, and those cannot be registered.
        if (vk == 0) return false;
        var modifiers =
            (key.Modifiers.HasFlag(ModifierKeys.Alt) ? ModAlt : 0) |
            (key.Modifiers.HasFlag(ModifierKeys.Control) ? ModControl : 0) |
            (key.Modifiers.HasFlag(ModifierKeys.Shift) ? ModShift : 0);
        binding = new HotkeyBinding(modifiers, (uint)vk, key);
        return true;
    }

    public override string ToString() => Chord.ToString();
}
