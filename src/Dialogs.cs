/*
 * Builds a modal message window in code, with wrapped text above right-aligned buttons, shows it
 * over the owner and reports which button closed it. Info and Confirm both go through Show, and
 * Info passes a null cancel so only OK appears. result starts false and only the OK handler sets
 * it true, so Cancel, the Escape key via IsCancel, or closing from the title bar all give false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace ZalveRel;

/// <summary>SOLDAZA-styled dialogs (message box + confirm), replacing native chrome throughout.</summary>
public static class Dialogs
{
    /// <summary>Styled informational dialog (single OK button).</summary>
    public static Task Info(Window owner, string title, string message)
        => Show(owner, title, message, "OK", null);

    /// <summary>Styled confirm dialog; returns true on OK (default button).</summary>
    public static Task<bool> Confirm(Window owner, string title, string message,
                                     string ok = "OK", string cancel = "Cancel")
        => Show(owner, title, message, ok, cancel);

    private static async Task<bool> Show(Window owner, string title, string message,
                                         string ok, string? cancel)
    {
        bool result = false;
        // SizeToContent.Height keeps the width at 460 and lets the height grow with the wrapped
        // message.
        var win = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon,
        };
        var okBtn = new Button { Content = ok, MinWidth = 96, IsDefault = true };
        okBtn.Classes.Add("accent");
        okBtn.Click += (_, __) => { result = true; win.Close(); };

        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                                    Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        if (cancel != null)
        {
            var cancelBtn = new Button { Content = cancel, MinWidth = 96, IsCancel = true };
            cancelBtn.Classes.Add("ghost");
            cancelBtn.Click += (_, __) => win.Close();
            btns.Children.Add(cancelBtn);
        }
        // OK is added after Cancel, so it sits rightmost.
        btns.Children.Add(okBtn);

        win.Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 22,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                FontSize = 14, LineHeight = 21 },
                btns,
            },
        };
        // The awaited task completes only after win closes, so result already holds the clicked
        // button's outcome.
        await win.ShowDialog(owner);
        return result;
    }
}
