/*
 * Settings choices for what closing the window does and which theme applies.
 */
namespace AllaVel
{
    public enum CloseAction { Ask, MinimizeToTray, Exit }
    public enum AppTheme { System, Light, Dark }
}
