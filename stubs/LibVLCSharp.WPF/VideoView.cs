// Stand-in for LibVLCSharp.WPF.VideoView from the LibVLCSharp.WPF package, which is not served
// here. It keeps the part the player uses: a WPF element that owns a native child window and hands
// its handle to the assigned MediaPlayer, so that LibVLC draws the video into it.
using System.Runtime.InteropServices;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

/// <summary>A WPF element hosting a native child window into which the assigned MediaPlayer draws.</summary>
public sealed class VideoView : HwndHost
{
    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipSiblings = 0x04000000, WsClipChildren = 0x02000000;
    private MediaPlayer? _mediaPlayer;
    private IntPtr _hwnd;

    /// <summary>The player drawing into this view; setting null detaches the previous one from the window.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            if (_mediaPlayer is not null) _mediaPlayer.Hwnd = IntPtr.Zero;
            _mediaPlayer = value;
            if (_mediaPlayer is not null && _hwnd != IntPtr.Zero) _mediaPlayer.Hwnd = _hwnd;
        }
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _hwnd = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipSiblings | WsClipChildren,
            0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        if (_mediaPlayer is not null) _mediaPlayer.Hwnd = _hwnd;
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        if (_mediaPlayer is not null) _mediaPlayer.Hwnd = IntPtr.Zero;
        DestroyWindow(hwnd.Handle);
        _hwnd = IntPtr.Zero;
    }

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
