/*
 * P/Invoke declarations for adding and removing a font resource and for broadcasting WM_FONTCHANGE
 * to top-level windows with a timeout and abort-if-hung flag; CharSet.Unicode passes strings as
 * UTF-16 to the W entry points.
 */
using System.Runtime.InteropServices;

namespace CalvaZa;

/// <summary>Windows font API (gdi32) and the broadcast that tells running programs about it (user32).</summary>
internal static class Native
{
    public static readonly IntPtr HWND_BROADCAST = new(0xffff);
    public const uint WM_FONTCHANGE = 0x001D;
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern int AddFontResourceW(string lpFileName);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RemoveFontResourceW(string lpFileName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,
        uint fuFlags, uint uTimeout, out IntPtr lpdwResult);
}
