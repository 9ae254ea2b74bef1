/*
 * A floating reference window for arrange mode that shows a status line and a two-column table of
 * keys and what they do. A caller shows it with ShowOnTop, which sizes it for the window's DPI,
 * activates it and then lifts it into the topmost band. HideWindow takes it out of that band
 * before hiding it. Each call to BuildHotkeyReference rebuilds the table from a bindings
 * dictionary. Closing is intercepted: the close is cancelled and CloseRequested is raised, so the
 * owner decides what happens next.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Fenestrae.Platform.Windows.Interop;
using Windows.Foundation;

namespace Fenestrae;

public sealed partial class ArrangeHotkeyWindow : Window
{
    private readonly nint _hwnd;

    /// <summary>
    /// OnClosed raises this instead of letting the window close; while it is unset, close attempts
    /// do nothing.
    /// </summary>
    public Action? CloseRequested { get; set; }

    public nint Handle => _hwnd;

    public ArrangeHotkeyWindow()
    {
        InitializeComponent();

        _hwnd = WindowNative.GetWindowHandle(this);

        SystemBackdrop = new MicaBackdrop();

        // Content extends into the title-bar area, and the transparent button backgrounds let the
        // Mica backdrop show behind the caption buttons.
        AppWindow.TitleBar.ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
        }

        // Set custom icon
        var iconPath = Path.Combine(AppContext.BaseDirectory, "app-icon.ico");
        // If the icon file is missing, the default icon is kept rather than failing.
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        Closed += OnClosed;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    public void ShowOnTop()
    {
        // The values are logical units that ResizeScaled converts to pixels, and the resize
        // happens before the window is shown.
        ResizeScaled(520, 600);
        AppWindow.Show();
        Activate();

        // Post-activation: force topmost
        nint HWND_TOPMOST = new(-1);
        // Topmost is set after Activate. The flags keep position, size and focus unchanged, so the
        // call only changes the Z-order.
        User32Extra.SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
            User32Extra.SWP_NOMOVE | User32Extra.SWP_NOSIZE | User32Extra.SWP_NOACTIVATE);
    }

    public void HideWindow()
    {
        // Clear topmost, then hide
        nint HWND_NOTOPMOST = new(-2);
        // Clearing topmost before hiding means the window comes back as a normal window until
        // ShowOnTop raises it again.
        User32Extra.SetWindowPos(_hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
            User32Extra.SWP_NOMOVE | User32Extra.SWP_NOSIZE | User32Extra.SWP_NOACTIVATE);

        AppWindow.Hide();
    }

    public void UpdateStatus(string statusLabel)
    {
        ArrangeStatus.Text = $"ARRANGE MODE: {statusLabel}";
    }

    public void BuildHotkeyReference(Dictionary<string, Common.Core.Models.KeyCombo> bindings)
    {
        // Removes the earlier table so repeated calls do not stack grids.
        HotkeyPanel.Children.Clear();

        var grid = new Grid
        {
            ColumnSpacing = 16,
            RowSpacing = 6
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Fixed actions (non-configurable mouse/system)
        var fixedActions = new (string key, string desc)[]
        {
            ("Click", "Select window"),
            ("Shift+Click", "Add to selection"),
            ("Drag", "Move window"),
            ("Drag edge", "Resize window"),
            ("Scroll", "Change grid size"),
            ("Enter", "Confirm action"),
            ("Escape", "Cancel / deselect / exit"),
        };

        // Configurable arrange action IDs
        var arrangeActions = new[]
        {
            ("arrange.select_all", "Select all"),
            ("arrange.align_left", "Align left"),
            ("arrange.align_right", "Align right"),
            ("arrange.align_top", "Align top"),
            ("arrange.align_bottom", "Align bottom"),
            ("arrange.center_horizontal", "Center horizontal"),
            ("arrange.center_vertical", "Center vertical"),
            ("arrange.center_monitor", "Center on monitor"),
            ("arrange.distribute", "Distribute evenly"),
            ("arrange.save_profile", "Save profile"),
            ("arrange.cycle_window", "Cycle window"),
        };

        // This counter is shared by both loops, so configurable entries continue below the seven
        // fixed rows, starting at row 7.
        int row = 0;

        // Fixed entries first
        foreach (var (key, desc) in fixedActions)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var keyBlock = new TextBlock
            {
                Text = key,
                FontFamily = new FontFamily("Cascadia Code"),
                FontSize = 13,
                Opacity = 0.9
            };

            var descBlock = new TextBlock
            {
                Text = desc,
                FontSize = 13,
                Opacity = 0.6
            };

            Grid.SetRow(keyBlock, row);
            Grid.SetColumn(keyBlock, 0);
            Grid.SetRow(descBlock, row);
            Grid.SetColumn(descBlock, 1);

            grid.Children.Add(keyBlock);
            grid.Children.Add(descBlock);
            row++;
        }

        // Dynamic entries for configurable arrange bindings
        foreach (var (actionId, desc) in arrangeActions)
        {
            var combo = bindings.GetValueOrDefault(actionId);
            // Unbound actions and combos with Key 0 add no row, so the rows stay contiguous. For
            // example, if only select_all and distribute are bound, they land on rows 7 and 8.
            if (combo == null || combo.Key == 0)
                continue;

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var keyBlock = new TextBlock
            {
                Text = combo.ToDisplayString(),
                FontFamily = new FontFamily("Cascadia Code"),
                FontSize = 13,
                Opacity = 0.9
            };

            var descBlock = new TextBlock
            {
                Text = desc,
                FontSize = 13,
                Opacity = 0.6
            };

            Grid.SetRow(keyBlock, row);
            Grid.SetColumn(keyBlock, 0);
            Grid.SetRow(descBlock, row);
            Grid.SetColumn(descBlock, 1);

            grid.Children.Add(keyBlock);
            grid.Children.Add(descBlock);
            row++;
        }

        HotkeyPanel.Children.Add(grid);
    }

    private void ResizeScaled(int logicalWidth, int logicalHeight)
    {
        // At 144 DPI the scale is 1.5, so 520x600 becomes 780x900. The int casts truncate any
        // fractional pixels.
        double scale = GetDpiForWindow(_hwnd) / 96.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(logicalWidth * scale),
            (int)(logicalHeight * scale)));
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Setting Handled cancels the close, so the window and its handle stay alive for later
        // ShowOnTop calls.
        args.Handled = true;
        CloseRequested?.Invoke();
    }
}
