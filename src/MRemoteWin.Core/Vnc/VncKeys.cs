using System.Text;

namespace MRemoteWin.Core;

/// <summary>X keysyms, the key codes RFB's KeyEvent carries.</summary>
public static class VncKeys
{
    /// <summary>A typed character's keysym: Latin-1 characters are their own keysym, every other
    /// character the Unicode keysym 0x01000000 + its code point. Control characters are keys, not text: null.</summary>
    public static uint? Character(Rune rune)
    {
        var value = rune.Value;
        // C0 controls, DEL and C1 controls have no text keysym.
        if (value < 0x20 || value is >= 0x7F and < 0xA0) return null;
        // For example, 'é' (U+00E9) gives 0xE9 and '€' (U+20AC) gives 0x010020AC.
        return value <= 0xFF ? (uint)value : 0x0100_0000u + (uint)value;
    }

    /// <summary>F1 (1) to F24 (24).</summary>
    public static uint Function(int number) => 0xFFBEu + (uint)(number - 1);
}
