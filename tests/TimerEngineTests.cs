/*
 * Checks TimerEngine directly, with no window: duration and time-of-day parsing, formatting,
 * colour thresholds, what happens at zero, and each mode's state changes. Countdown builds an
 * engine with amber at 120 s and red at 30 s and loads a duration. Tests then call Start, Toggle,
 * Add, Reset, SetMode or LoadTarget and read State, Duration, EndsAtLocal or a Frame. Some sample
 * Frame in a loop with Thread.Sleep to see blinking over time.
 */
using Xunit;

namespace ZalveRel.Tests;

/// <summary>The rules of the engine every view renders (jobs 2–7).</summary>
public class TimerEngineTests
{
    /// <summary>
    /// The thresholds are set before LoadDuration, so the first Frame already uses them.
    /// </summary>
    private static TimerEngine Countdown(int seconds, ZeroBehaviour atZero = ZeroBehaviour.Overtime)
    {
        var e = new TimerEngine { AmberAt = TimeSpan.FromSeconds(120), RedAt = TimeSpan.FromSeconds(30), AtZero = atZero };
        e.LoadDuration(TimeSpan.FromSeconds(seconds));
        return e;
    }

    [Theory]
    [InlineData("120", 120)]
    [InlineData("2:00", 120)]
    [InlineData("1:02:03", 3723)]
    [InlineData("2m", 120)]
    [InlineData("30s", 30)]
    [InlineData("1h", 3600)]
    [InlineData("1m30s", 90)]
    public void Durations_are_read_in_every_promised_form(string text, int seconds)
    {
        Assert.True(TimerEngine.TryParseDuration(text, out var span));
        Assert.Equal(seconds, span.TotalSeconds);
        // What FormatSpan writes (the Settings boxes) reads back the same.
        Assert.True(TimerEngine.TryParseDuration(TimerEngine.FormatSpan(span), out var again));
        // Every accepted form must also survive a round trip through FormatSpan.
        Assert.Equal(span, again);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("-5")]
    [InlineData("abc")]
    [InlineData("1:2:3:4")]
    [InlineData("5x")]
    public void Unreadable_durations_are_refused(string? text)
        => Assert.False(TimerEngine.TryParseDuration(text, out _));

    [Fact]
    public void Times_of_day_are_read_on_the_24_hour_clock()
    {
        Assert.True(TimerEngine.TryParseTimeOfDay("19:30", out var t));
        Assert.Equal(new TimeSpan(19, 30, 0), t);
        Assert.True(TimerEngine.TryParseTimeOfDay("07:05:09", out t));
        Assert.Equal(new TimeSpan(7, 5, 9), t);
        // Hour 24, minute or second 60, a lone number, a word and an empty string are all refused.
        foreach (var bad in new[] { "24:00", "12:60", "12:00:60", "12", "noon", "" })
            Assert.False(TimerEngine.TryParseTimeOfDay(bad, out _));
    }

    [Fact]
    public void Format_shows_hours_only_from_an_hour()
    {
        Assert.Equal("00:59", TimerEngine.Format(59));
        Assert.Equal("59:59", TimerEngine.Format(3599));
        // Hours appear only from 3600 seconds; 3599 still shows as 59:59.
        Assert.Equal("1:00:00", TimerEngine.Format(3600));
    }

    [Theory]
    [InlineData(121, TimerColour.Teal)]
    [InlineData(120, TimerColour.Amber)]
    [InlineData(31, TimerColour.Amber)]
    [InlineData(30, TimerColour.Red)]
    public void Thresholds_colour_the_time(int seconds, TimerColour colour)
    {
        var f = Countdown(seconds).Frame();
        Assert.Equal(colour, f.Colour);
        // Both thresholds are inclusive: 120 and 31 seconds are amber, 30 is red, 121 is teal.
        // Stopped at its full duration, the countdown's progress is 1.
        Assert.Equal(1, f.Progress);
    }

    [Fact]
    public void Overtime_counts_up_in_red()
    {
        var e = Countdown(5);
        e.Start();
        // Minus 10 seconds on a started 5-second countdown goes past zero. It stays running, shows
        // +00:00 in red with overtime set, and its progress drops to 0.
        e.Add(TimeSpan.FromSeconds(-10));
        var f = e.Frame();
        Assert.Equal(("+00:00", TimerColour.Red, true, true), (f.Text, f.Colour, f.IsOvertime, f.AtZero));
        Assert.True(f.SignedSeconds <= 0);
        Assert.Equal(0, f.Progress);
        Assert.Equal(RunState.Running, e.State);
    }

    [Fact]
    public void Hold_keeps_zero_in_red_without_blinking()
    {
        var e = Countdown(0, ZeroBehaviour.Hold);
        e.Start();
        // Six samples about 100 ms apart all show visible red 00:00 with no overtime.
        for (int i = 0; i < 6; i++, Thread.Sleep(100))
        {
            var f = e.Frame();
            Assert.Equal(("00:00", TimerColour.Red, false, true, true), (f.Text, f.Colour, f.IsOvertime, f.AtZero, f.DigitsVisible));
        }
    }

    [Fact]
    public void Hold_and_flash_blinks_the_digits_twice_a_second()
    {
        var e = Countdown(0, ZeroBehaviour.HoldFlash);
        e.Start();
        var seen = new HashSet<bool>();
        // Twelve samples 50 ms apart cover about 600 ms, so both visible and hidden digits must be
        // seen.
        for (int i = 0; i < 12; i++, Thread.Sleep(50))
        {
            var f = e.Frame();
            Assert.Equal(("00:00", false), (f.Text, f.IsOvertime));
            seen.Add(f.DigitsVisible);
        }
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public void Start_pause_resume_and_reset()
    {
        var e = Countdown(600);
        int changes = 0;
        e.Changed += () => changes++;
        e.Toggle();
        Assert.Equal(RunState.Running, e.State);
        Assert.NotNull(e.EndsAtLocal);
        e.Add(TimeSpan.FromSeconds(-60));
        e.Toggle();
        // 600 seconds minus 60 is 540, so the paused frame reads 09:00.
        Assert.Equal((RunState.Paused, "09:00"), (e.State, e.Frame().Text));
        e.Reset();
        Assert.Equal((RunState.Stopped, "10:00", (DateTime?)null), (e.State, e.Frame().Text, e.EndsAtLocal));
        // Two toggles, one Add and one Reset give four Changed events in all.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void Jog_changes_the_duration_only_while_stopped_and_never_goes_below_zero()
    {
        var e = Countdown(600);
        e.Add(TimeSpan.FromSeconds(60));
        // While stopped, +60 s raises the duration from 10 to 11 minutes.
        Assert.Equal(TimeSpan.FromMinutes(11), e.Duration);
        e.Start();
        e.Add(TimeSpan.FromSeconds(-120));
        Assert.Equal(TimeSpan.FromMinutes(11), e.Duration);
        // While running, -120 s leaves the duration alone and moves the remaining time instead:
        // 660 - 120 = 540 seconds, less a moment of running.
        Assert.InRange(e.Frame().SignedSeconds, 538, 540);
        e.Reset();
        e.Add(TimeSpan.FromHours(-1));
        // Minus an hour from a stopped 11 minutes stops at zero.
        Assert.Equal(TimeSpan.Zero, e.Duration);
    }

    [Fact]
    public void Stopwatch_counts_up_and_jogs_its_elapsed_time()
    {
        var e = Countdown(600);
        e.SetMode(TimerMode.Stopwatch);
        e.Start();
        e.Add(TimeSpan.FromSeconds(90));
        var f = e.Frame();
        // The stopwatch shows 90 jogged seconds as 01:30, with the normal colour and no progress.
        Assert.Equal(("01:30", TimerColour.Normal, (double?)null), (f.Text, f.Colour, f.Progress));
        e.Add(TimeSpan.FromHours(-1));
        // Minus an hour from 90 elapsed seconds stops at 00:00.
        Assert.Equal("00:00", e.Frame().Text);
        e.Reset();
        Assert.Equal((RunState.Stopped, "00:00"), (e.State, e.Frame().Text));
    }

    [Fact]
    public void Count_to_aims_at_the_next_time_that_time_of_day_comes()
    {
        var e = Countdown(600);
        e.LoadTarget((DateTime.Now + TimeSpan.FromMinutes(2)).TimeOfDay);
        // Loading a target switches the mode to count-to. The remaining time is close to 120
        // seconds, there is no progress, and the end time is the target.
        Assert.Equal(TimerMode.CountTo, e.Mode);
        Assert.InRange(e.Frame().SignedSeconds, 110, 120);
        Assert.Null(e.Frame().Progress);
        Assert.Equal(e.TargetLocal, e.EndsAtLocal);
        e.Add(TimeSpan.FromMinutes(1));
        // Adding a minute moves the target, so the remaining time goes up by 60.
        Assert.InRange(e.Frame().SignedSeconds, 170, 180);

        // A time already passed today means tomorrow.
        e.LoadTarget((DateTime.Now - TimeSpan.FromMinutes(1)).TimeOfDay);
        // A time one minute in the past puts the target about 24 hours ahead.
        Assert.InRange((e.TargetLocal - DateTime.Now).TotalHours, 23.9, 24);
    }

    [Fact]
    public void Count_to_and_clock_cannot_be_started_or_reset()
    {
        var e = Countdown(600);
        e.SetMode(TimerMode.Clock);
        e.Start();
        // Start in clock mode leaves the engine stopped, and the frame shows the time of day.
        Assert.Equal(RunState.Stopped, e.State);
        Assert.Equal(DateTime.Now.ToString("HH:mm"), e.Frame().Text[..5]);
        e.SetMode(TimerMode.CountTo);
        e.Toggle();
        e.Reset();
        // In count-to mode the state stays Running after both Toggle and Reset.
        Assert.Equal(RunState.Running, e.State);
    }
}
