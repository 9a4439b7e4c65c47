using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalveRel;

/// <summary>One rendered state of the timer: what the panel, the output window, the API and the
/// browser pages all show.</summary>
public sealed class DisplayFrame
{
    public string Text { get; init; } = "";
    public TimerColour Colour { get; init; }
    public bool IsOvertime { get; init; }
    public bool AtZero { get; init; }
    /// <summary>Time left in the count-down modes (negative in overtime), elapsed time in the
    /// stopwatch.</summary>
    public double SignedSeconds { get; init; }
    /// <summary>Share of the countdown left, 0–1; null where there is no bar.</summary>
    public double? Progress { get; init; }
    public bool DigitsVisible { get; set; } = true;
}

/// <summary>
/// The one timer every view renders: a countdown, a count to a time of day, a stopwatch or the
/// clock.
/// </summary>
public sealed class TimerEngine
{
    private static readonly Regex ClockForm = new(@"^(?:(?:(\d{1,5}):)?(\d{1,5}):)?(\d{1,7})$");
    private static readonly Regex UnitForm = new(@"^(?:(\d{1,5})h)?(?:(\d{1,5})m)?(?:(\d{1,7})s)?$");
    private static readonly Regex TimeOfDayForm = new(@"^(\d{1,2}):(\d{2})(?::(\d{2}))?$");

    // The running time is measured on the monotonic clock, so a change of the system clock
    // neither stretches nor cuts a countdown. _held is the countdown's time left, or the
    // stopwatch's elapsed time, as it stood at _since.
    private TimeSpan _held;
    private long _since;

    public TimerMode Mode { get; private set; } = TimerMode.Countdown;
    public RunState State { get; private set; } = RunState.Stopped;
    public TimeSpan Duration { get; private set; }
    public DateTime TargetLocal { get; private set; } = DateTime.Today;
    public TimeSpan AmberAt { get; set; }
    public TimeSpan RedAt { get; set; }
    public ZeroBehaviour AtZero { get; set; }

    public event Action? Changed;

    public DateTime? EndsAtLocal => Mode switch
    {
        TimerMode.Countdown when State != RunState.Stopped => DateTime.Now + Current(),
        TimerMode.CountTo => TargetLocal,
        _ => null,
    };

    /// <summary>Time left of the countdown or elapsed time of the stopwatch, at this moment.</summary>
    private TimeSpan Current()
    {
        if (State != RunState.Running) return _held;
        var passed = Stopwatch.GetElapsedTime(_since);
        return Mode == TimerMode.Stopwatch ? _held + passed : _held - passed;
    }

    // Only the countdown and the stopwatch can be started and paused: count-to follows the
    // wall clock, and the clock is the time of day.
    private bool Runnable => Mode is TimerMode.Countdown or TimerMode.Stopwatch;

    public void Start()
    {
        if (!Runnable || State == RunState.Running) return;
        _since = Stopwatch.GetTimestamp();
        State = RunState.Running;
        Changed?.Invoke();
    }

    public void Pause()
    {
        if (!Runnable || State != RunState.Running) return;
        _held = Current();
        State = RunState.Paused;
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (State == RunState.Running) Pause();
        else Start();
    }

    public void Reset()
    {
        if (!Runnable) return;
        _held = Mode == TimerMode.Countdown ? Duration : TimeSpan.Zero;
        State = RunState.Stopped;
        Changed?.Invoke();
    }

    public void SetMode(TimerMode mode)
    {
        if (mode == Mode) return;
        Mode = mode;
        _held = mode == TimerMode.Countdown ? Duration : TimeSpan.Zero;
        // Count-to is live from the moment it is chosen.
        State = mode == TimerMode.CountTo ? RunState.Running : RunState.Stopped;
        Changed?.Invoke();
    }

    public void LoadDuration(TimeSpan span)
    {
        Duration = span;
        _held = span;
        Mode = TimerMode.Countdown;
        State = RunState.Stopped;
        Changed?.Invoke();
    }

    /// <summary>Aims at the next time this time of day comes: today, or tomorrow once it has
    /// passed.</summary>
    public void LoadTarget(TimeSpan timeOfDay)
    {
        var target = DateTime.Today + timeOfDay;
        TargetLocal = target > DateTime.Now ? target : target.AddDays(1);
        Mode = TimerMode.CountTo;
        State = RunState.Running;
        Changed?.Invoke();
    }

    /// <summary>Jogs the time. A jog never takes the time below zero, but a countdown already in
    /// overtime is not pulled back to zero by it either.</summary>
    public void Add(TimeSpan delta)
    {
        switch (Mode)
        {
            case TimerMode.Countdown when State == RunState.Stopped:
                Duration = Max(TimeSpan.Zero, Duration + delta);
                _held = Duration;
                break;
            case TimerMode.Countdown:
                var left = Current();
                _held = Max(Min(left, TimeSpan.Zero), left + delta) + (_held - left);
                break;
            case TimerMode.CountTo:
                var floor = TargetLocal < DateTime.Now ? TargetLocal : DateTime.Now;
                TargetLocal = TargetLocal + delta > floor ? TargetLocal + delta : floor;
                break;
            case TimerMode.Stopwatch:
                var elapsed = Current();
                _held = Max(TimeSpan.Zero, elapsed + delta) - (elapsed - _held);
                break;
            default:
                return;
        }
        Changed?.Invoke();
    }

    public DisplayFrame Frame()
    {
        switch (Mode)
        {
            case TimerMode.Clock:
                return new DisplayFrame { Text = DateTime.Now.ToString("HH:mm:ss"), Colour = TimerColour.Normal };
            case TimerMode.Stopwatch:
                var elapsed = Current();
                return new DisplayFrame
                {
                    Text = Format((int)elapsed.TotalSeconds),
                    Colour = TimerColour.Normal,
                    SignedSeconds = elapsed.TotalSeconds,
                };
        }

        TimeSpan left = Mode == TimerMode.CountTo ? TargetLocal - DateTime.Now : Current();
        double? progress = Mode == TimerMode.Countdown
            ? (Duration > TimeSpan.Zero ? Math.Clamp(left / Duration, 0, 1) : 0)
            : null;
        if (left > TimeSpan.Zero)
        {
            // Whole seconds round up, so 00:00 shows exactly when the time is up.
            int secs = (int)Math.Ceiling(left.TotalSeconds);
            return new DisplayFrame
            {
                Text = Format(secs),
                Colour = secs <= RedAt.TotalSeconds ? TimerColour.Red
                       : secs <= AmberAt.TotalSeconds ? TimerColour.Amber
                       : TimerColour.Teal,
                SignedSeconds = left.TotalSeconds,
                Progress = progress,
            };
        }

        var over = -left;
        return AtZero switch
        {
            ZeroBehaviour.Overtime => new DisplayFrame
            {
                Text = "+" + Format((int)over.TotalSeconds), Colour = TimerColour.Red, IsOvertime = true,
                AtZero = true, SignedSeconds = left.TotalSeconds, Progress = progress,
            },
            _ => new DisplayFrame
            {
                Text = Format(0), Colour = TimerColour.Red, AtZero = true, Progress = progress,
                // Twice a second: hidden for the last 250 ms of every 500.
                DigitsVisible = AtZero != ZeroBehaviour.HoldFlash || over.TotalMilliseconds % 500 < 250,
            },
        };
    }

    /// <summary>"MM:SS" under an hour, "H:MM:SS" from an hour.</summary>
    public static string Format(int seconds)
    {
        seconds = Math.Abs(seconds);
        return seconds >= 3600
            ? $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}"
            : $"{seconds / 60:00}:{seconds % 60:00}";
    }

    public static string FormatSpan(TimeSpan span) => Format((int)span.TotalSeconds);

    /// <summary>Reads "120", "2:00", "1:02:03", and units such as "2m", "30s", "1h" or
    /// "1m30s".</summary>
    public static bool TryParseDuration(string? text, out TimeSpan span)
    {
        span = TimeSpan.Zero;
        var t = (text ?? "").Replace(" ", "").ToLowerInvariant();
        if (t.Length == 0) return false;
        var m = ClockForm.Match(t);
        if (!m.Success) m = UnitForm.Match(t);
        if (!m.Success) return false;
        long Part(int g) => m.Groups[g].Success ? long.Parse(m.Groups[g].Value) : 0;
        span = TimeSpan.FromSeconds(Part(1) * 3600 + Part(2) * 60 + Part(3));
        return true;
    }

    /// <summary>Reads "HH:MM" or "HH:MM:SS" on the 24-hour clock.</summary>
    public static bool TryParseTimeOfDay(string? text, out TimeSpan timeOfDay)
    {
        timeOfDay = TimeSpan.Zero;
        var m = TimeOfDayForm.Match((text ?? "").Trim());
        if (!m.Success) return false;
        int h = int.Parse(m.Groups[1].Value), min = int.Parse(m.Groups[2].Value);
        int s = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        if (h > 23 || min > 59 || s > 59) return false;
        timeOfDay = new TimeSpan(h, min, s);
        return true;
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
