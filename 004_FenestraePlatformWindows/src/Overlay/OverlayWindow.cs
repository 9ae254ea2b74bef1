using System.Runtime.InteropServices;
using Common.Platform.Windows.Interop;
using Fenestrae.Core;
using Fenestrae.Core.Engine;
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;
using Fenestrae.Platform.Windows.Interop;

namespace Fenestrae.Platform.Windows.Overlay;

/// <summary>
/// One monitor's arrange overlay: a plain top-most, click-through, layered popup window over the
/// monitor's bounds. Black is the transparent colour key; everything else is drawn with GDI in
/// screen coordinates less the bounds' origin.
/// </summary>
public sealed class OverlayWindow : IOverlayRenderer
{
    private const string ClassName = "FenestraeOverlayWindow";
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x00000008;
    private const uint WS_EX_TRANSPARENT = 0x00000020;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_LAYERED = 0x00080000;
    private const uint WS_EX_NOACTIVATE = 0x08000000;
    private const uint LWA_COLORKEY = 0x1;
    private const uint LWA_ALPHA = 0x2;
    private const uint WM_PAINT = 0x000F;
    private const uint WM_ERASEBKGND = 0x0014;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint DT_LEFT = 0x0, DT_CENTER = 0x1, DT_SINGLELINE = 0x20, DT_NOCLIP = 0x100, DT_VCENTER = 0x4;

    // Colours are 0x00BBGGRR. Pure black is the colour key, so nothing drawn uses it.
    private const uint KeyColor = 0x000000;
    /// <summary>
    /// Grid lines are dark grey, so they stay visible without competing with the window outlines.
    /// </summary>
    private const uint GridColor = 0x404040;
    private const uint WindowColor = 0xC0C0C0;
    private const uint SelectedColor = 0x00A5FF;
    private const uint GhostColor = 0xFFC000;
    private const uint EdgeGuideColor = 0x00FF00;
    private const uint CenterGuideColor = 0xFF00FF;
    private const uint SpacingColor = 0x00FFFF;
    private const uint PreviewColor = 0xFF8000;
    private const uint PromptBackColor = 0x202020;
    private const uint TextColor = 0xFFFFFF;

    /// <summary>One window procedure for every overlay, kept alive for the process's lifetime.</summary>
    private static readonly User32Extra.WndProc WndProcDelegate = WndProc;
    /// <summary>
    /// Lets the single static WndProc find the instance for a handle. Messages sent during
    /// CreateWindowEx, before the entry exists, fall through to DefWindowProc.
    /// </summary>
    private static readonly Dictionary<nint, OverlayWindow> ByHandle = [];
    private static bool _classRegistered;

    private readonly Rect _bounds;
    private nint _hwnd;
    private RenderScene? _scene;

    public OverlayWindow(Rect bounds)
    {
        _bounds = bounds;
        var instance = Kernel32.GetModuleHandle(null);
        if (!_classRegistered)
        {
            var wc = new WNDCLASSEX
            {
                CbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                WndProc = Marshal.GetFunctionPointerForDelegate(WndProcDelegate),
                Instance = instance,
                ClassName = ClassName,
            };
            // The flag is set after this call whether or not registration succeeded, so it is
            // attempted once per process.
            User32Extra.RegisterClassEx(ref wc);
            _classRegistered = true;
        }

        // LAYERED is required for SetLayeredWindowAttributes. TRANSPARENT with LAYERED lets clicks
        // pass through. TOOLWINDOW keeps the overlay off the taskbar and Alt+Tab. NOACTIVATE keeps
        // focus on the user's window.
        _hwnd = User32Extra.CreateWindowEx(
            WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
            ClassName, Constants.OverlayWindowTitle, WS_POPUP,
            bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0, 0, instance, 0);
        ByHandle[_hwnd] = this;
        // Key-coloured pixels vanish. Everything else is drawn at alpha 220 of 255, about 86%
        // opaque.
        User32Extra.SetLayeredWindowAttributes(_hwnd, KeyColor, 220, LWA_COLORKEY | LWA_ALPHA);
    }

    /// <summary>
    /// Shows the overlay without taking activation from the window being arranged.
    /// </summary>
    public void Show() => User32.ShowWindow(_hwnd, SW_SHOWNOACTIVATE);

    public void Hide() => User32.ShowWindow(_hwnd, SW_HIDE);

    public void Render(RenderScene scene)
    {
        _scene = scene;
        // Only marks the window dirty. Several Render calls before the next WM_PAINT draw just the
        // latest scene.
        User32Extra.InvalidateRect(_hwnd, 0, false);
    }

    public void Dispose()
    {
        if (_hwnd == 0) return;
        // Removed before DestroyWindow, so messages sent while the window is destroyed no longer
        // reach PaintBuffered.
        ByHandle.Remove(_hwnd);
        User32Extra.DestroyWindow(_hwnd);
        _hwnd = 0;
    }

    private static nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // A nonzero return tells Windows the background is erased, avoiding a flash of the class
        // background before WM_PAINT.
        if (msg == WM_ERASEBKGND)
            return 1; // painted whole in WM_PAINT
        if (msg == WM_PAINT && ByHandle.TryGetValue(hWnd, out var overlay))
        {
            var ps = new PAINTSTRUCT();
            // BeginPaint validates the update region and must always be paired with EndPaint, or
            // WM_PAINT keeps arriving.
            var hdc = User32Extra.BeginPaint(hWnd, out ps);
            overlay.PaintBuffered(hdc);
            User32Extra.EndPaint(hWnd, ref ps);
            return 0;
        }
        return User32Extra.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>Draws into a memory bitmap first so the overlay does not flicker while dragging.</summary>
    private void PaintBuffered(nint hdc)
    {
        var (w, h) = (_bounds.Width, _bounds.Height);
        var mem = Gdi32.CreateCompatibleDC(hdc);
        // Made compatible with the window DC, not mem: a fresh memory DC holds a 1x1 monochrome
        // bitmap, and a bitmap matched to it would be monochrome too.
        var bitmap = Gdi32.CreateCompatibleBitmap(hdc, w, h);
        var oldBitmap = Gdi32.SelectObject(mem, bitmap);

        var all = new RECT { Right = w, Bottom = h };
        var keyBrush = Gdi32.CreateSolidBrush(KeyColor);
        // Everything not drawn afterwards stays key-coloured and so shows as transparent.
        User32Extra.FillRect(mem, ref all, keyBrush);
        Gdi32.DeleteObject(keyBrush);
        Gdi32.SetBkMode(mem, Gdi32.TRANSPARENT);
        // With the null brush, Rectangle leaves interiors key-coloured, so only outlines appear.
        Gdi32.SelectObject(mem, Gdi32.GetStockObject(Gdi32.NULL_BRUSH));
        if (_scene != null)
            Paint(mem, _scene);

        Gdi32.BitBlt(hdc, 0, 0, w, h, mem, 0, 0, Gdi32.SRCCOPY);
        // A bitmap still selected into a DC cannot be deleted, so the original goes back first.
        Gdi32.SelectObject(mem, oldBitmap);
        Gdi32.DeleteObject(bitmap);
        Gdi32.DeleteDC(mem);
    }

    private void Paint(nint dc, RenderScene scene)
    {
        // The grid is drawn first so every other element paints over it.
        PaintGrid(dc, scene.GridSettings);

        foreach (var info in scene.WindowRects ?? [])
        {
            var color = info.IsSelected ? SelectedColor : WindowColor;
            DrawRect(dc, info.Rect, color, info.IsSelected ? 3 : 1);
            var label = (info.IsSelected ? "● " : "") + $"{info.Title} ({info.ProcessName})";
            // The label sits in a 24 px strip at the top of the window rect, inset 6. With Top at
            // 100 and the bounds' Top at 0, the strip spans 100..124 and the text 106..118.
            DrawLabel(dc, label, Local(info.Rect) with { Bottom = info.Rect.Top - _bounds.Top + 24 }, color, DT_LEFT | DT_SINGLELINE | DT_VCENTER, 6);
        }

        // Drawn after the window outlines so the selection stays on top.
        foreach (var rect in scene.SelectedRects ?? [])
            DrawRect(dc, rect, SelectedColor, 3);

        foreach (var rect in scene.DistributePreview ?? [])
            DrawRect(dc, rect, PreviewColor, 1, Gdi32.PS_DASH);

        if (scene.GhostRect is { } ghost)
            DrawRect(dc, ghost, GhostColor, 2);

        if (scene.SnapResult is { } snap)
        {
            foreach (var line in snap.GuideLines)
            {
                var color = line.Type is GuideLineType.Center or GuideLineType.CenterOther ? CenterGuideColor : EdgeGuideColor;
                DrawLine(dc, line.X1, line.Y1, line.X2, line.Y2, color, 1, line.Type == GuideLineType.CenterOther ? Gdi32.PS_DASH : Gdi32.PS_SOLID);
            }

            foreach (var s in snap.SpacingIndicators)
            {
                // The line is centred on (X, Y). A distance of 100 runs from X-50 to X+50. An odd
                // 101 still spans 100, since half rounds down.
                var half = s.Distance / 2;
                if (s.Direction == SpacingDirection.Horizontal)
                    DrawLine(dc, s.X - half, s.Y, s.X + half, s.Y, SpacingColor, s.IsEqual ? 2 : 1);
                else
                    DrawLine(dc, s.X, s.Y - half, s.X, s.Y + half, SpacingColor, s.IsEqual ? 2 : 1);
                // An 80 x 18 px label box centred on X, ending 4 px above the indicator.
                var at = new RECT { Left = s.X - _bounds.Left - 40, Top = s.Y - _bounds.Top - 22, Right = s.X - _bounds.Left + 40, Bottom = s.Y - _bounds.Top - 4 };
                DrawLabel(dc, $"{s.Distance}px", at, SpacingColor, DT_CENTER | DT_SINGLELINE | DT_VCENTER, 0);
            }
        }

        if (scene.InputPrompt != null)
        {
            // A 600 x 240 px box centred across the monitor, 80 px from its top. On a 1920 px
            // width it spans 660..1260.
            var box = new RECT { Left = _bounds.Width / 2 - 300, Top = 80, Right = _bounds.Width / 2 + 300, Bottom = 320 };
            var brush = Gdi32.CreateSolidBrush(PromptBackColor);
            User32Extra.FillRect(dc, ref box, brush);
            Gdi32.DeleteObject(brush);
            // The trailing underscore stands in for a caret after the typed text.
            var text = scene.InputPrompt + "\n\n" + (scene.InputText ?? "") + "_";
            DrawLabel(dc, text, box, TextColor, DT_LEFT, 16);
        }
    }

    /// <summary>The columns and rows SnapEngine snaps to, inside the padding.</summary>
    private void PaintGrid(nint dc, SnapSettings grid)
    {
        // Zero or negative columns turn the grid off.
        if (grid.GridColumns <= 0) return;
        // Local coordinates, padded on all four sides (left, top, right, bottom).
        var zone = new Rect(grid.Padding, grid.Padding, _bounds.Width - grid.Padding, _bounds.Height - grid.Padding);
        var colWidth = zone.Width / grid.GridColumns;
        if (colWidth <= 0) return;
        // Rows are chosen so cells come out near square. On 1920x1080 with padding 10 and 4
        // columns the zone is 1900x1060, colWidth 475, rows 1060/475 = 2, rowHeight 530.
        var rows = Math.Max(1, zone.Height / colWidth);
        var rowHeight = zone.Height / rows;
        // <= draws both outer borders, so there are columns + 1 lines. Any remainder of the
        // integer division is left past the last line.
        for (var c = 0; c <= grid.GridColumns; c++)
            DrawLocalLine(dc, zone.Left + c * colWidth, zone.Top, zone.Left + c * colWidth, zone.Bottom, GridColor, 1, Gdi32.PS_SOLID);
        for (var r = 0; r <= rows; r++)
            DrawLocalLine(dc, zone.Left, zone.Top + r * rowHeight, zone.Right, zone.Top + r * rowHeight, GridColor, 1, Gdi32.PS_SOLID);
    }

    /// <summary>
    /// Maps screen coordinates into the overlay window by subtracting the monitor's origin.
    /// </summary>
    private RECT Local(Rect r) => new()
    {
        Left = r.Left - _bounds.Left, Top = r.Top - _bounds.Top, Right = r.Right - _bounds.Left, Bottom = r.Bottom - _bounds.Top,
    };

    private void DrawRect(nint dc, Rect rect, uint color, int width, int style = Gdi32.PS_SOLID)
    {
        var r = Local(rect);
        // A pen is created per call and deleted only after the previous pen is selected back.
        var pen = Gdi32.CreatePen(style, width, color);
        var old = Gdi32.SelectObject(dc, pen);
        Gdi32.Rectangle(dc, r.Left, r.Top, r.Right, r.Bottom);
        Gdi32.SelectObject(dc, old);
        Gdi32.DeleteObject(pen);
    }

    private void DrawLine(nint dc, int x1, int y1, int x2, int y2, uint color, int width, int style = Gdi32.PS_SOLID) =>
        DrawLocalLine(dc, x1 - _bounds.Left, y1 - _bounds.Top, x2 - _bounds.Left, y2 - _bounds.Top, color, width, style);

    private static void DrawLocalLine(nint dc, int x1, int y1, int x2, int y2, uint color, int width, int style)
    {
        var pen = Gdi32.CreatePen(style, width, color);
        var old = Gdi32.SelectObject(dc, pen);
        Gdi32.MoveToEx(dc, x1, y1, 0);
        Gdi32.LineTo(dc, x2, y2);
        Gdi32.SelectObject(dc, old);
        Gdi32.DeleteObject(pen);
    }

    private static void DrawLabel(nint dc, string text, RECT area, uint color, uint format, int inset)
    {
        var r = new RECT { Left = area.Left + inset, Top = area.Top + inset, Right = area.Right - inset, Bottom = area.Bottom - inset };
        Gdi32.SetTextColor(dc, color);
        // DT_NOCLIP lets text run past the rectangle instead of being cut off.
        User32Extra.DrawText(dc, text, text.Length, ref r, format | DT_NOCLIP);
    }
}
