using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TelmeVex.DataModel;

namespace TelmeVex.Tests
{
    public class MainWindowTests
    {
        [AvaloniaFact]
        public void Welcome_ShowsTheChosenPath_AndRestoreDefaultBringsTheDefaultBack()
        {
            string defaultDir = CrystalEnv.GetInstallationDir();
            string chosen = Path.Combine(TestEnv.Home, "picked", "Crystal-Launcher");
            CrystalEnv.SetInstallationDir(chosen);
            var window = new MainWindow();
            var installPath = window.FindControl<TextBlock>("InstallPath")!;

            window.ShowWelcome(true);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(chosen, installPath.Text);
            Assert.True(window.FindControl<Grid>("WelcomeButtons")!.IsVisible);

            window.ChangeInstallPathDefault(window, new RoutedEventArgs());
            Assert.Equal(defaultDir, installPath.Text);
            Assert.Equal(defaultDir, CrystalEnv.GetInstallationDir());
        }

        [AvaloniaFact]
        public void Install_WithNoServer_ShowsTheErrorViewWithTheInnerMessage()
        {
            Environment.SetEnvironmentVariable("CL_ENVIRONMENT_URL", $"http://127.0.0.1:{TestEnv.FreePort()}/environment.json");
            Program.LogWritter = new LogWritter();
            var window = new MainWindow();
            Program.Handler = window;
            try
            {
                window.Install(window, new RoutedEventArgs());
                var errorPanel = window.FindControl<StackPanel>("ErrorPanel")!;
                TestEnv.WaitFor(() => { Dispatcher.UIThread.RunJobs(); return errorPanel.IsVisible; });
            }
            finally
            {
                Environment.SetEnvironmentVariable("CL_ENVIRONMENT_URL", null);
            }

            Assert.False(window.FindControl<StackPanel>("RootPanel")!.IsVisible);
            Assert.Contains("\n-- Connection refused", window.FindControl<TextBlock>("ErrorMessage")!.Text);
            Assert.Matches("(?s)Exception:\n.*\n-- Connection refused.*StackTrace:", File.ReadAllText(LogWritter.GetLogFilePath()));
        }

        [AvaloniaFact]
        public void OpenLog_RunsTheSystemOpenerOnTheLog()
        {
            string bin = Directory.CreateTempSubdirectory().FullName;
            string opened = Path.Combine(bin, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            new MainWindow().OpenLog(null!, new RoutedEventArgs());

            TestEnv.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith('\n'));
            Assert.Equal(LogWritter.GetLogFilePath() + "\n", File.ReadAllText(opened));
        }
    }
}
