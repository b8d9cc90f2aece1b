using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;

using TelmeVex.Interfaces;
using TelmeVex.DataModel;

namespace TelmeVex
{
    class Program
    {
        public static LogWritter LogWritter;
        public static IProgressHandler Handler;

        [STAThread]
        public static void Main(string[] args)
        {
            // Deleting the previous log before the writer is created means each run starts with an
            // empty log.
            var logFile = TelmeVex.LogWritter.GetLogFilePath();
            if (System.IO.File.Exists(logFile))
            {
                System.IO.File.Delete(logFile);
            }

            //      Prepare the application
            LogWritter = new LogWritter();

            LogWritter.WriteLine("Started from: " + Environment.CurrentDirectory);
            LogWritter.WriteLine("Exec location: " + AppDomain.CurrentDomain.BaseDirectory);

            LogWritter.WriteLine("Debugger?: " + Debugger.IsAttached);

            var app = BuildAvaloniaApp();
            // With a debugger attached, the global handlers are registered only when
            // DEBUGGER_ERROR_HANDLING_TEST is set.
            if (!Debugger.IsAttached || CrystalEnv.DEBUGGER_ERROR_HANDLING_TEST)
            {
                AppDomain.CurrentDomain.UnhandledException += GlobalExceptionHandler;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskExceptionHandler;
                // The runtime ends the process after any unhandled exception, so those on the UI
                // thread are handled there, once it is set up, and the UI stays up to show them.
                app.AfterSetup(_ => Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (sender, e) =>
                {
                    e.Handled = true;
                    GlobalExceptionHandler(sender, new UnhandledExceptionEventArgs(e.Exception, false));
                });
            }
            
            //      Run the application
            app.StartWithClassicDesktopLifetime(args);
        }

        public static Avalonia.AppBuilder BuildAvaloniaApp() => Avalonia.AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();


        /// <summary>
        /// Handler stays null until App assigns the main window. Until then, an unhandled exception
        /// closes the log and exits with code 1.
        /// </summary>
        private static void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            LogWritter?.WriteLine("Unhandled exception: ");
            LogWritter?.WriteLine(e.ExceptionObject.ToString());

            if (Handler == null)
            {
                LogWritter?.Close();

                Environment.Exit(1);    //  If nothing else is catching it we really want to crash
                return;
            }

            // ExceptionObject need not be an Exception, so anything else is wrapped using its text
            // and OnError always receives an Exception.
            if (e.ExceptionObject is System.Exception ex)
            {
                Handler.OnError(ex);
            } else {
                Handler.OnError(new System.Exception(e.ExceptionObject.ToString()));
            }

            //  If there's a handler, the UI takes care of things; another thread waits here, as the
            //  runtime ends the process once this returns, until the error view's Close exits.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// This applies the same rule to faulted tasks whose exception was never observed. It also
        /// exits with code 1 while no Handler is set.
        /// </summary>
        private static void TaskExceptionHandler(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogWritter?.WriteLine("Unhandled exception in async thread: ");
            LogWritter?.WriteLine(e.Exception.ToString());
            
            if (Handler == null)
            {
                LogWritter?.Close();
                                
                Environment.Exit(1);    //  If nothing else is catching it we really want to crash
                return;
            }
                  
            Handler.OnError(e.Exception);

            //  If there's a handler, the UI takes care of things after this
        }
    }
}
