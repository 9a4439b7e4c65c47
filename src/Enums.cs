/*
 * Declares six plain enumerations; each member takes an implicit value counting from zero in
 * declared order, so reordering members changes stored or cast numbers.
 */
namespace ZalveRel
{
    public enum OutputMode
    {
        Fullscreen,
        Windowed,
        Overlay
    }

    public enum RunState
    {
        Stopped,
        Running,
        Paused
    }

    public enum ThemeMode
    {
        Dark,
        Light,
        System
    }

    public enum TimerColour
    {
        Normal,
        Amber,
        Red,
        Teal
    }

    public enum TimerMode
    {
        Countdown,
        CountTo,
        Stopwatch,
        Clock
    }

    public enum ZeroBehaviour
    {
        /// <summary>
        /// Overtime is 0, so an unassigned ZeroBehaviour reads as Overtime.
        /// </summary>
        Overtime,
        HoldFlash,
        Hold
    }
}
