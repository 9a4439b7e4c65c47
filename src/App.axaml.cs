/*
 * Starts the desktop app as a single instance guarded by a named system mutex. If another process
 * holds it, an invisible window only shows a notice and then shuts down; otherwise the main window
 * opens and the mutex is released on exit. UI-thread exceptions are marked handled and shown in a
 * dialog.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace ZalveRel
{
    public class App : Application
    {
        private Mutex? _single;
        private bool _ownsMutex;
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            ActualThemeVariantChanged += (_, _) => AppTheme.RaiseChanged();
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                bool updating = desktop.Args?.Contains("--after-update") == true;
                _single = new Mutex(false, "SOLDAZAScreenTimer.SingleInstance");
                // After an update, waits up to 20 s for the old process to release the mutex; a
                // normal start does not wait. An abandoned mutex still grants ownership.
                try { _ownsMutex = _single.WaitOne(updating ? 20000 : 0); }
                catch (AbandonedMutexException) { _ownsMutex = true; }
                if (!_ownsMutex)
                {
                    var win = new Window { Width = 1, Height = 1, ShowInTaskbar = false,
                        SystemDecorations = SystemDecorations.None, Opacity = 0 };
                    desktop.MainWindow = win;
                    win.Opened += async (_, _) => { await Dialogs.Info(win,
                        "Screen Timer", "Screen Timer is already running."); desktop.Shutdown(); };
                }
                else
                {
                    desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    desktop.MainWindow = new MainWindow();
                    desktop.Exit += (_, _) => { if (_ownsMutex) { try { _single?.ReleaseMutex(); } catch { } } };
                }
                Dispatcher.UIThread.UnhandledException += (_, e) => {
                    // Handling the exception keeps the app running; the dialog is fire-and-forget.
                    e.Handled = true; if (desktop.MainWindow is { } w) _ = Dialogs.Info(w, "Screen Timer – error", e.Exception.Message); };
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
