/*
 * Holds user-adjustable settings with their defaults: auto-save and restore triggers, theme,
 * arrange-mode spacing, key bindings, the active profile, and which profile each monitor topology
 * maps to.
 */
using Common.Core.Models;

namespace Fenestrae.Core.Models;

public sealed class AppSettings
{
    // Behavior
    public int AutoSaveIntervalMinutes { get; set; } = 5;
    public bool AutoSaveEnabled { get; set; } = true;
    public bool RestoreOnLogin { get; set; } = true;
    public bool RestoreOnWake { get; set; } = true;
    public bool RestoreOnTopologyChange { get; set; } = true;
    /// <summary>
    /// The value is in milliseconds, so the default of 3000 is three seconds.
    /// </summary>
    public int RestoreDelayMs { get; set; } = 3000;
    public bool StartMinimized { get; set; } = true;
    public bool RunAtStartup { get; set; } = true;

    // Appearance
    public string Theme { get; set; } = "dark";

    // Arrange
    public int SnapThreshold { get; set; } = 15;
    public int ArrangeModePadding { get; set; } = 10;

    // Key bindings
    public Dictionary<string, KeyCombo> KeyBindings { get; set; } = DefaultKeyBindings();

    // Profile
    public string? ActiveProfileId { get; set; }
    /// <summary>
    /// Maps a monitor topology hash (MonitorTopology.Hash) to the Id of a profile.
    /// </summary>
    public Dictionary<string, string> TopologyBindings { get; set; } = new();

    // State
    public bool OnboardingCompleted { get; set; }

    // Logging
    public bool DebugLogging { get; set; }

    /// <summary>
    /// Returns a new dictionary on every call, so callers can change the result without affecting
    /// later defaults; entries set only the modifier flags they need.
    /// </summary>
    public static Dictionary<string, KeyCombo> DefaultKeyBindings() => new()
    {
        ["global.arrange_mode"]        = new KeyCombo { Ctrl = true,  Win = true,  Key = 0x41 },  // Ctrl+Win+A
        ["global.show_window"]         = new KeyCombo { Ctrl = true,  Win = true,  Key = 0x57 },  // Ctrl+Win+W
        ["arrange.align_left"]         = new KeyCombo { Key  = 0x4C },                            // L
        ["arrange.align_right"]        = new KeyCombo { Key  = 0x52 },                            // R
        ["arrange.align_top"]          = new KeyCombo { Key  = 0x54 },                            // T
        ["arrange.align_bottom"]       = new KeyCombo { Key  = 0x42 },                            // B
        ["arrange.center_horizontal"]  = new KeyCombo { Key  = 0x43 },                            // C
        ["arrange.center_vertical"]    = new KeyCombo { Key  = 0x48 },                            // H
        ["arrange.center_monitor"]     = new KeyCombo { Key  = 0x4D },                            // M
        ["arrange.distribute"]         = new KeyCombo { Key  = 0x44 },                            // D
        ["arrange.save_profile"]       = new KeyCombo { Key  = 0x53 },                            // S
        ["arrange.select_all"]         = new KeyCombo { Ctrl = true,  Key = 0x41 },               // Ctrl+A
        ["arrange.cycle_window"]       = new KeyCombo { Key  = 0x09 },                            // Tab
    };
}
