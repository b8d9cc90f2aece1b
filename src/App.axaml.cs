/*
 * Loads the XAML-defined application, then, under a classic desktop lifetime, creates the main
 * window and registers it as Program's global error handler. It then either starts the bootstrap
 * or shows the welcome screen.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace TelmeVex
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var win = new MainWindow();
                desktop.MainWindow = win;
                
                //  Wire it up as a instance for global handling
                Program.Handler = win;

                // The handler is assigned before this branch, so exceptions raised during
                // bootstrap or the welcome screen reach the window.
                if (!DataModel.CrystalEnv.IsFirstRun())
                {
                    CrystalBootstrap.StartBootstrap();
                } else {
                    win.ShowWelcome(true);
                }
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
