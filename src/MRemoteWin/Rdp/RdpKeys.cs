using System.Globalization;
using System.Runtime.InteropServices;

namespace MRemoteWin.Rdp;

/// <summary>
/// Scancode-level keyboard input for the RDP control.
/// </summary>
internal static class RdpKeys
{
    /// <summary>
    /// Set-1 scancodes. Table skips codes above 0xFF, so typed characters only use single-byte
    /// codes.
    /// </summary>
    private const int Shift = 0x2A;
    private const int Enter = 0x1C;
    private const int R = 0x13;
    private const int LeftWin = 0x15B;

    /// Win+R, which opens the Run box on the remote.
    public static IReadOnlyList<(bool Up, int Scancode)> WinR { get; } =
        [(false, LeftWin), (false, R), (true, R), (true, LeftWin)];

    // Restarts the remote clipboard helper.
    public const string RestartClipboardCommand = @"cmd /c taskkill /f /im rdpclip.exe & start rdpclip.exe";

    /// <summary>
    /// Key sequence for typing <paramref name="text"/> followed by Enter via scancodes,
    /// using the target's keyboard layout (<paramref name="key"/> comes from
    /// <see cref="Layout"/>). Returns null if some character is not in that layout.
    /// </summary>
    public static List<(bool Up, int Scancode)>? Typing(
        string text,
        Func<char, (int Scancode, bool Shift)?> key)
    {
        var keys = new List<(bool Up, int Scancode)>();
        foreach (var c in text)
        {
            // One unmappable character rejects the whole text, so nothing is ever typed partially.
            if (key(c) is not { } found) return null;
            var (scancode, shift) = found;
            // Shift wraps each shifted key on its own. "aB" gives a down, a up, Shift down, B
            // down, B up, Shift up, then two Enter events: 8 in all.
            if (shift) keys.Add((false, Shift));
            keys.Add((false, scancode));
            keys.Add((true, scancode));
            if (shift) keys.Add((true, Shift));
        }
        keys.Add((false, Enter));
        keys.Add((true, Enter));
        return keys;
    }

    // Sends the keys to the control in chunks of 20 events.
    public static void Send(IMsRdpClientNonScriptable control, IReadOnlyList<(bool Up, int Scancode)> keys)
    {
        // 45 events go as 20, 20 and 5. Both arrays come from the same chunk, so flags and
        // scancodes stay aligned.
        const int chunkSize = 20;
        for (var i = 0; i < keys.Count; i += chunkSize)
        {
            var chunk = keys.Skip(i).Take(chunkSize).ToArray();
            control.SendKeys(
                chunk.Length,
                chunk.Select(k => (short)(k.Up ? -1 : 0)).ToArray(),
                chunk.Select(k => k.Scancode).ToArray());
        }
    }

    /// <summary>
    /// Key lookup for the layout behind <paramref name="klid"/> (a hex KLID
    /// like "00000409"). A layout loaded only for this is unloaded again once
    /// its table is built.
    /// </summary>
    public static Func<char, (int Scancode, bool Shift)?> Layout(string klid)
    {
        // The calling thread's layout is used when klid is not hex, is zero, or fails to load.
        var layout = GetKeyboardLayout(0);
        var temporary = IntPtr.Zero;
        if (uint.TryParse(klid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id) && id != 0)
        {
            // Snapshot taken before loading, so a layout that was already loaded is never unloaded
            // here.
            var loaded = GetLoadedLayouts();
            // KLF_NOTELLSHELL keeps the shell from being notified of the load.
            var hkl = LoadKeyboardLayout(klid, KLF_NOTELLSHELL);
            if (hkl != IntPtr.Zero)
            {
                layout = hkl;
                if (!loaded.Contains(hkl)) temporary = hkl;
            }
        }

        var table = Table(layout);
        // Safe to unload here because the returned lookup only reads the finished dictionary.
        if (temporary != IntPtr.Zero) UnloadKeyboardLayout(temporary);
        return c => table.TryGetValue(c, out var k) ? k : null;
    }

    /// Printable characters the layout can produce, mapped to their key,
    /// tried with Shift released and with Shift held.
    private static Dictionary<char, (int Scancode, bool Shift)> Table(IntPtr hkl)
    {
        var table = new Dictionary<char, (int Scancode, bool Shift)>();
        var state = new byte[256];
        var scratch = new char[4];
        // The unshifted pass runs first and TryAdd keeps the first entry, so a character reachable
        // both ways is typed without Shift.
        foreach (var shift in new[] { false, true })
        {
            // The high bit (0x80) marks Shift as held in the key-state array.
            state[VK_SHIFT] = (byte)(shift ? 0x80 : 0);
            for (uint vk = 1; vk < 256; vk++)
            {
                var sc = (int)MapVirtualKeyEx(vk, MAPVK_VK_TO_VSC_EX, hkl);
                // 0 means the key has no scancode in this layout. Values above 0xFF are prefixed
                // codes.
                if (sc > 0xFF || sc == 0) continue;
                // Only a result of exactly 1 is kept, so dead keys and multi-character results are
                // skipped. Flag 4 keeps probing from altering keyboard state.
                if (ToUnicodeEx(vk, (uint)sc, state, scratch, scratch.Length, DONT_CHANGE_KEYBOARD_STATE, hkl) == 1)
                    table.TryAdd(scratch[0], (sc, shift));
            }
        }
        return table;
    }

    /// Layouts that are already loaded and must stay loaded.
    private static HashSet<IntPtr> GetLoadedLayouts()
    {
        // Only the first count entries are filled. A zero return leaves the set empty.
        var list = new IntPtr[64];
        var count = GetKeyboardLayoutList(list.Length, list);
        var loaded = new HashSet<IntPtr>();
        foreach (var hkl in list.Take(count))
            loaded.Add(hkl);
        return loaded;
    }

    private const uint KLF_NOTELLSHELL = 0x80;
    private const uint MAPVK_VK_TO_VSC_EX = 4;
    private const uint DONT_CHANGE_KEYBOARD_STATE = 4; // ToUnicodeEx wFlags bit
    private const int VK_SHIFT = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint vk, uint scanCode, byte[] keyState,
        [Out] char[] text, int size, uint flags, IntPtr hkl);

    [DllImport("user32.dll")] private static extern uint MapVirtualKeyEx(uint code, uint mapType, IntPtr hkl);
    [DllImport("user32.dll")] private static extern IntPtr GetKeyboardLayout(uint threadId);
    [DllImport("user32.dll")] private static extern int GetKeyboardLayoutList(int count, [Out] IntPtr[] list);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadKeyboardLayout(string klid, uint flags);
    [DllImport("user32.dll")] private static extern bool UnloadKeyboardLayout(IntPtr hkl);
}
