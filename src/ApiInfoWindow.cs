/*
 * Builds a read-only reference window for the timer's HTTP API, entirely in the constructor. Its
 * top card holds the address with a copy button, a running or stopped status line and a
 * platform-specific firewall note. Below that, a scrolling grid lists every endpoint in Commands,
 * each with its own copy button. The URL for each command is the window's base URL with trailing
 * slashes trimmed, plus the command path. Card and CardTitle only attach style classes. Note and
 * CopyButton are instance methods because they bind this window's resource brushes or use its
 * Clipboard.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalveRel
{
    /// <summary>
    /// Small window showing the controller's local address and the HTTP commands.
    /// </summary>
    public sealed class ApiInfoWindow : Window
    {
        /// <summary>
        /// Shows the localhost address on port 8090 with the API reported as not running.
        /// </summary>
        public ApiInfoWindow() : this(null, 8090, false) { }

        /// <param name="baseUrl">The controller's live address, so the copy button matches what other devices can reach.</param>
        public ApiInfoWindow(string? baseUrl, int port, bool running)
        {
            Title = "API details – Screen Timer";
            Width = 680;
            Height = 660;
            MinWidth = 480;
            MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            string url = baseUrl ?? $"http://localhost:{port}/";

            var root = new DockPanel { Margin = new Thickness(20) };

            var info = new StackPanel();
            info.Children.Add(CardTitle("Address"));
            info.Children.Add(Note(running
                ? "Open /view or /control in a browser on any device on this network, or use the address in Bitfocus Companion (the Screen Timer module, or Generic HTTP)."
                : "The API is off. Turn it on in Settings, then use this address."));

            // The star column lets the read-only address box take all remaining width, while the
            // Auto column sizes to the copy button.
            var addrRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            addrRow.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            var box = new TextBox
            {
                Text = url,
                IsReadOnly = true,
                FontFamily = Mono,
                FontWeight = FontWeight.Normal,
                FontSize = 15,
            };
            addrRow.Children.Add(box);
            var copy = CopyButton(url);
            copy.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(copy, 1);
            addrRow.Children.Add(copy);
            info.Children.Add(addrRow);

            var state = Note(running ? $"● Listening on port {port}" : "● Not running");
            // The brush comes from a resource observable rather than a fixed colour, so the dot
            // follows theme resource changes. The resource key is picked by the running flag.
            state.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(running ? "AccentTextBrush" : "DigitRedBrush"));
            state.Margin = new Thickness(0, 8, 0, 0);
            info.Children.Add(state);

            info.Children.Add(Note((Platform.IsMac
                ? "Allow incoming connections if macOS asks, so other devices can connect. "
                : "Allow the Windows Firewall prompt the first time so other devices can connect. ")
                + "Every command accepts GET or POST and returns the status as JSON. Anyone on this network can open these pages, so turn the API off in Settings on networks you don't trust."));

            // Docking order matters in the root DockPanel. The info card is docked top and the
            // close button bottom, and the commands card is added last without a dock so it fills
            // what is left.
            var infoCard = Card(info);
            DockPanel.SetDock(infoCard, Dock.Top);
            root.Children.Add(infoCard);

            // With both IsCancel and IsDefault set, Escape and Enter each close the window.
            var close = new Button { Content = "Close", MinWidth = 96, IsCancel = true, IsDefault = true,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            close.Classes.Add("accent");
            close.Click += (_, __) => Close();
            // The close button must be added before the commands card. The DockPanel's last child
            // takes the leftover space, so reordering would let the list push the button out of
            // view.
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);

            // Commands list fills whatever height remains and scrolls on its own.
            var cmds = new DockPanel();
            var cmdTitle = CardTitle("Commands");
            DockPanel.SetDock(cmdTitle, Dock.Top);
            cmds.Children.Add(cmdTitle);

            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            // Each command adds one auto-height row with three cells: the path in column 0, the
            // wrapping description in the star column 1, and a copy button in column 2.
            foreach (var (path, desc) in Commands)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var p = new TextBlock { Text = "/" + path, FontFamily = Mono, FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 14, 4) };
                p.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("AccentTextBrush"));
                // Count - 1 is the index of the row just added in this iteration, so all three
                // cells land on the same row.
                Grid.SetRow(p, grid.RowDefinitions.Count - 1);
                grid.Children.Add(p);

                var d = new TextBlock { Text = desc, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 10, 4) };
                d.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("MutedBrush"));
                Grid.SetRow(d, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(d, 1);
                grid.Children.Add(d);

                var cb = CopyButton(url.TrimEnd('/') + "/" + path);
                cb.MinHeight = 28;
                cb.FontSize = 12;
                cb.Padding = new Thickness(10, 0);
                cb.Margin = new Thickness(0, 2);
                Grid.SetRow(cb, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(cb, 2);
                grid.Children.Add(cb);
            }

            // As the last child of the commands DockPanel, the ScrollViewer fills the height under
            // the title. The grid therefore scrolls inside the card instead of growing the window.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = grid };
            cmds.Children.Add(scroll);

            var cmdCard = Card(cmds);
            cmdCard.Margin = new Thickness(0, 14, 0, 0);
            root.Children.Add(cmdCard);

            Content = root;
        }

        /// <summary>Every endpoint the controller answers, for the reference list (path without the leading slash, and what it does).</summary>
        private static readonly (string Path, string Description)[] Commands = new (string, string)[]
        {
            ("view",                    "Show screen in a browser – open on an iPad or spare screen"),
            ("control",                 "Remote control in a browser – phone, tablet or laptop"),
            ("status",                  "Current state as JSON (poll this to show the time on a button)"),
            ("start",                   "Start the timer"),
            ("pause",                   "Pause the timer"),
            ("toggle",                  "Start / pause"),
            ("reset",                   "Reset"),
            ("add?s=60",                "Add time (60, 1:00 or 1m)"),
            ("subtract?s=10",           "Remove time"),
            ("set/5:00",                "Load a countdown (add ?start to start it)"),
            ("preset/1",                "Load preset 1–9 (add ?start to start it)"),
            ("countto/19:30",           "Count down to a time of day"),
            ("mode/countdown",          "Mode: countdown, countto, stopwatch or clock"),
            ("message?text=WRAP%20UP",  "Set and show a message (&show=0 to set only)"),
            ("message/toggle",          "Message: show, hide, toggle or clear"),
            ("output/toggle",           "Output: on, off or toggle"),
            ("blackout/toggle",         "Blackout: on, off or toggle"),
            ("overlay/toggle",          "Overlay: on, off or toggle"),
            ("flash",                   "Flash the time twice a second for 5 seconds"),
            ("atzero/overtime",         "At zero: overtime, flash or hold"),
        };

        /// <summary>
        /// This is a fallback list: the first installed monospace family is used, ending at the
        /// generic monospace.
        /// </summary>
        private static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas, Menlo, SF Mono, monospace");

        /// <summary>A card wrapper styled exactly like the main window's sections.</summary>
        private static Border Card(Control child)
        {
            var b = new Border { Child = child };
            b.Classes.Add("card");
            return b;
        }

        private static TextBlock CardTitle(string text)
        {
            var t = new TextBlock { Text = text };
            t.Classes.Add("cardTitle");
            return t;
        }

        /// <summary>
        /// Notes are 12-point wrapped text whose colour is bound to this window's FaintBrush
        /// resource, which is why this is not static.
        /// </summary>
        private TextBlock Note(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0) };
            t.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("FaintBrush"));
            return t;
        }

        private Button CopyButton(string value)
        {
            var b = new Button { Content = "Copy" };
            ToolTip.SetTip(b, value);
            b.Classes.Add("ghost");
            // After the clipboard write, the button reads "Copied", and a one-shot dispatcher
            // timer restores "Copy" after 1.5 seconds. If an exception is thrown, the label
            // becomes "Copy failed" and no timer resets it.
            b.Click += async (_, __) =>
            {
                try
                {
                    if (Clipboard != null)
                        await Clipboard.SetTextAsync(value);
                    b.Content = "Copied";
                    Avalonia.Threading.DispatcherTimer.RunOnce(() => b.Content = "Copy", TimeSpan.FromSeconds(1.5));
                }
                catch { b.Content = "Copy failed"; }
            };
            return b;
        }
    }
}
