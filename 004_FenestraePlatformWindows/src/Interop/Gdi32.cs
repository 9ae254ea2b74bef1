using System.Runtime.InteropServices;

namespace Fenestrae.Platform.Windows.Interop;

/// <summary>The GDI calls the overlay paints with.</summary>
public static class Gdi32
{
    /// <summary>
    /// Pen styles other than solid only take effect at width 1. Wider pens draw solid.
    /// </summary>
    public const int PS_SOLID = 0;
    public const int PS_DASH = 1;
    public const int TRANSPARENT = 1;
    /// <summary>
    /// Selecting this stock brush makes Rectangle draw outlines only. Stock objects are never
    /// deleted.
    /// </summary>
    public const int NULL_BRUSH = 5;
    /// <summary>
    /// Copies source pixels to the destination unchanged.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;

    /// <summary>
    /// crColor is a COLORREF, 0x00BBGGRR. The pen must be deselected before DeleteObject frees it.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreatePen(int fnPenStyle, int nWidth, uint crColor);

    [DllImport("gdi32.dll")]
    public static extern nint CreateSolidBrush(uint crColor);

    [DllImport("gdi32.dll")]
    public static extern nint GetStockObject(int fnObject);

    /// <summary>
    /// Returns the object previously selected, which has to be selected back before the new one is
    /// deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint hgdiobj);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint hObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool MoveToEx(nint hdc, int x, int y, nint lpPoint);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool LineTo(nint hdc, int x, int y);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Rectangle(nint hdc, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    public static extern uint SetTextColor(nint hdc, uint crColor);

    [DllImport("gdi32.dll")]
    public static extern int SetBkMode(nint hdc, int iBkMode);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, uint rop);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint hdc);
}
