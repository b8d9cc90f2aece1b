/*
 * Avalonia installer window that shows progress, a welcome screen for choosing the install folder,
 * and an error panel. The progress, ETA and status setters only store values in fields. A
 * background loop started in the constructor copies those fields to the controls on the UI thread
 * every 40 ms and steps the window height toward NewHeight. ShowWelcome and OnError switch the
 * visible panels and set a new target height. The loop runs until ClosePending is true, then
 * closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TelmeVex.DataModel;
using TelmeVex.Interfaces;
using System;
using System.Threading.Tasks;

namespace TelmeVex;

public partial class MainWindow : Window, IProgressHandler
{
    private int ProgressValue = 0;
    private string ETAValue = "...";
    private string StatusValue = "...";

    /// <summary>
    /// Read by the polling loop as its exit condition. A NewHeight of 0 means no resize target.
    /// </summary>
    private bool ClosePending = false;
    private int NewHeight = 0;
    /// <summary>
    /// Pixels the height moves per 40 ms tick.
    /// </summary>
    private readonly int SizePerTick = 10;

    public MainWindow()
    {
        InitializeComponent();

        // The UI updates are posted through Dispatcher.UIThread, so the setters can be called from
        // any thread without touching controls directly.
        Task.Factory.StartNew(() =>
        {
            Dispatcher.UIThread.InvokeAsync(() => Focus());

            while(!ClosePending)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Progress.Value = ProgressValue;
                    EtaLabel.Text = ETAValue;
                    StatusLabel.Text = StatusValue;

                    if (Height != NewHeight && NewHeight != 0)
                    {
                        if (Height > NewHeight)
                        {
                            // The Max stops the height from overshooting the target. For example,
                            // at 230 with a target of 100 the height goes 220, 210 and so on,
                            // reaching 100 after 13 ticks.
                            Height = Math.Min(Height, Math.Max(Height - SizePerTick, NewHeight));
                        }
                        else
                        {
                            // Growing works the same way in reverse, with Min capping the height
                            // at the target.
                            Height = Math.Max(Height, Math.Min(Height + SizePerTick, NewHeight));
                        }
                    }
                    
                });
                System.Threading.Thread.Sleep(40);
            }

            Dispatcher.UIThread.InvokeAsync(() => Close());
        });
    }

    /// <summary>
    /// The value appears on screen at the next tick, up to 40 ms later.
    /// </summary>
    public void SetETA(string value)
    {
        ETAValue = value;
    }

    public void SetProgress(int value)
    {
        ProgressValue = value;
    }

    public void SetStatus(string value)
    {
        // Each status is also written to the log, if a log writer exists.
        Program.LogWritter?.WriteLine("[STATUS] " + value);
        StatusValue = value;
    }

    public void ClickHandler(object sender, RoutedEventArgs args)
    {
        // Ends the whole process with exit code 0, not just this window.
        Environment.Exit(0);
    }

    public void ShowWelcome(bool value)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (value)
            {
                UpdateInstallPathField();
            }
            WelcomeButtons.IsVisible = value;
            Welcome.IsVisible = value;
            RootPanel.IsVisible = !value;
            // 230 fits the welcome content, and 100 fits the progress-only panel.
            NewHeight = value ? 230 : 100;
        });
    }
    public void OnError(Exception e)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // With a debugger attached and the test flag off, the error is rethrown wrapped
            // instead of being shown in the panel.
            if (System.Diagnostics.Debugger.IsAttached && !CrystalEnv.DEBUGGER_ERROR_HANDLING_TEST)
            {
                throw new Exception("CrystalBootstrap exception", e);
            }


            ErrorMessage.Text = e.Message;
            // Only one level of inner exception is added to the message.
            if(e.InnerException != null)
            {
                ErrorMessage.Text += "\n-- " + e.InnerException.Message;
            }

            string stackTrace = e.StackTrace;
            if (e.InnerException != null)
            {
                stackTrace += "\n-- " + e.InnerException.StackTrace;
            }

            Program.LogWritter?.WriteLine("Exception:\n" + ErrorMessage.Text + "\n----------");
            Program.LogWritter?.WriteLine("StackTrace:\n" + stackTrace + "\n----------");

            RootPanel.IsVisible = false;
            ErrorPanel.IsVisible = true;
            ErrorPanelButtons.IsVisible = true;
            NewHeight = 230;
        });
    }
    public void OpenLog(object sender, RoutedEventArgs args)
    {
        CrystalEnv.OpenFile(LogWritter.GetLogFilePath());
    }

    private void UpdateInstallPathField()
    {
        InstallPath.Text = CrystalEnv.GetInstallationDir();
    }
    public void ChangeInstallPathDefault(object sender, RoutedEventArgs args)
    {
        // Passes null, then reads the directory back so the field shows whatever value results.
        CrystalEnv.SetInstallationDir(null);
        UpdateInstallPathField();
    }
    public void ChangeInstallPath(object sender, RoutedEventArgs args)
    {
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.Directory = CrystalEnv.GetInstallationDir();
            var folder = await dialog.ShowAsync(this);

            if(folder != null)
            {
                // Non-ASCII folders trigger a bilingual alert. Accepted folders get a
                // "Crystal-Launcher" subfolder added.
                if (CrystalEnv.IsAsciiOnly(folder))
                {
                    CrystalEnv.SetInstallationDir(System.IO.Path.Combine(folder, "Crystal-Launcher"));
                    UpdateInstallPathField();
                }
                else
                {
                    await new AlertDialog("EN: Path cannot contain non-ASCII characters!\n\n" +
                        "PL: Ścieżka nie może zawierać polskich znaków!").ShowDialog(this);
                }
            }
        });
    }
    public void Install(object sender, RoutedEventArgs args)
    {
        // Switches to the progress view before the bootstrap starts reporting progress.
        ShowWelcome(false);
        CrystalBootstrap.StartBootstrap();
    }
}
