using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZalveRel;

/// <summary>Timer output: digits, progress bar and message laid out in proportional cells
/// of the display area.</summary>
public partial class OutputView : UserControl
{
    public static readonly IBrush White = new ImmutableSolidColorBrush(Colors.White);
    public static readonly IBrush Amber = new ImmutableSolidColorBrush(Color.FromRgb(245, 165, 36));
    public static readonly IBrush Red = new ImmutableSolidColorBrush(Color.FromRgb(255, 59, 59));
    public static readonly IBrush Teal = new ImmutableSolidColorBrush(Color.FromRgb(0, 181, 160));

    public static IBrush BrushFor(TimerColour c) => c switch
    {
        TimerColour.Amber => Amber,
        TimerColour.Red => Red,
        _ => White,
    };

    bool _overlay;
    public void SetOverlay(bool overlay)
    {
        if (_overlay == overlay) return;
        _overlay = overlay;
        Background = overlay ? Brushes.Transparent : Brushes.Black; // black in normal frame mode; transparent only in overlay mode
        Backdrop.Background = overlay ? Brushes.Transparent : Brushes.Black;
        // Overlay gives the digits the whole area; normal mode keeps the 7/63/21/9 row split.
        Root.RowDefinitions = RowDefinitions.Parse(overlay ? "0*,1*,0*,0*" : "7*,63*,21*,9*");
        Root.ColumnDefinitions = ColumnDefinitions.Parse(overlay ? "0*,1*,0*" : "6*,88*,6*");
        Root.Margin = overlay ? new Thickness(6) : default;
        ProgressTrack.IsVisible = !overlay;
        MessageCell.IsVisible = !overlay;
        Digits.Margin = overlay ? new Thickness(8, -6, 8, -14) : new Thickness(0, 0, 0, -38);
        Digits.Effect = overlay ? new Avalonia.Media.DropShadowEffect { Color = Colors.Black, BlurRadius = 16, OffsetX = 0, OffsetY = 0, Opacity = 0.85 } : null;
    }

    double _progress = -1;

    public OutputView()
    {
        InitializeComponent();
        ProgressTrack.SizeChanged += (_, _) => ApplyProgressWidth();
        MessageCell.SizeChanged += (_, _) => LayoutMessage();
    }

    /// <summary>Let the message wrap onto a narrower width when that lets it render larger
    /// in the cell.</summary>
    void LayoutMessage()
    {
        // Reset first so the measurement below sees the unwrapped natural width.
        Message.MaxWidth = double.PositiveInfinity;
        if (string.IsNullOrWhiteSpace(Message.Text)) return;
        double w = MessageCell.Bounds.Width, h = MessageCell.Bounds.Height;
        // Before layout the cell has no size, so the fit is skipped until SizeChanged runs it
        // again.
        if (w <= 0 || h <= 0) return;
        Message.Measure(Size.Infinity);
        var d = Message.DesiredSize;
        if (d.Width <= 0 || d.Height <= 0) return;
        // Scale the single-line message would need to fit the cell; at most 1, so it only ever
        // shrinks.
        double s = Math.Min(1.0, Math.Min(w / d.Width, h / d.Height));
        // Candidate wrap width: half the natural width plus 12% and 10 px slack, so the text
        // breaks into about two lines.
        double w2 = d.Width / 2.0 * 1.12 + 10;
        double sCap = Math.Min(1.0, Math.Min(w / w2, h / (d.Height * 2)));
        // Wrap only when two lines render over 5% larger than one; smaller gains keep the single
        // line.
        if (sCap > s * 1.05) Message.MaxWidth = w2;
        Message.InvalidateMeasure();
    }

    /// <summary>Widen the progress fill to the track — re-applied on resize AND on each
    /// progress change, since the track only has a real width once layout has run.</summary>
    void ApplyProgressWidth()
    {
        double w = ProgressTrack.Bounds.Width * Math.Clamp(_progress, 0, 1);
        ProgressFill.Width = Math.Max(0, w);
    }

    public void Render(DisplayFrame f, string message, bool showMessage, bool showProgress, bool blackout = false)
    {
        Root.IsVisible = !blackout;
        if (blackout) return;
        if (Digits.Text != f.Text) Digits.Text = f.Text;
        var brush = BrushFor(f.Colour);
        if (!ReferenceEquals(Digits.Foreground, brush)) Digits.Foreground = brush;
        // Opacity rather than IsVisible keeps the digits' space, so the layout does not jump when
        // they blink.
        Digits.Opacity = f.DigitsVisible ? 1 : 0;

        bool show = showMessage && !string.IsNullOrWhiteSpace(message);
        if (Message.Text != message) { Message.Text = message; LayoutMessage(); } // refit so a longer/shorter message never overflows
        MessageView.Opacity = show ? 1 : 0;

        bool bar = showProgress && f.Progress != null;
        ProgressTrack.Opacity = bar ? 1 : 0;
        // A teal frame colour tints only the bar; the digits then use the white brush.
        var fb = f.Colour == TimerColour.Teal ? Teal : brush;
        if (!ReferenceEquals(ProgressFill.Background, fb)) ProgressFill.Background = fb;
        double p = f.Progress ?? 0;
        // Skip changes under 0.0005 so the fill width is not reset every tick for invisible
        // differences.
        if (Math.Abs(p - _progress) > 0.0005) { _progress = p; ApplyProgressWidth(); }
    }
}
