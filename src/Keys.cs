using System.Runtime.InteropServices;

namespace BrutalistickMP;

/// <summary>
/// The desktop keyboard, read straight from Windows: the game gives VR input only.
/// </summary>
internal static class Keys {
    private static readonly HashSet<int> Down = new();

    [DllImport("user32")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// True on the frame a Windows virtual key goes down. Each key must be asked once a frame, or a
    /// press can be seen twice or not at all.
    /// </summary>
    public static bool Pressed(int vk) {
        // The high bit is set while the key is held.
        bool down = (GetAsyncKeyState(vk) & 0x8000) != 0;
        bool wasDown = down ? !Down.Add(vk) : !Down.Remove(vk);
        return down && !wasDown;
    }
}
