/*
 * Holds the shared title string used for the overlay window.
 */
namespace Fenestrae.Core;

public static class Constants
{
    public const string OverlayWindowTitle = "FenestraeOverlay";
}
