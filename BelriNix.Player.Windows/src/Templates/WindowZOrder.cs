using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BelriNix.Player.Windows.Templates;

/// <summary>Z-order help for the overlay windows that must stay above the screen and the sponsor window.</summary>
public static class WindowZOrder
{
    private static readonly IntPtr HwndTopmost = new(-1);
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;

    /// <summary>
    /// Moves the window back to the top of the topmost band, above a topmost window raised after
    /// it, without activating it. A window without a handle yet is only marked topmost.
    /// </summary>
    public static void ReassertTopmost(Window window)
    {
        window.Topmost = true;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
