using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using TelmeVex.Interfaces;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TelmeVex.Tests.TestEnv))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeVex.Tests
{
    /// <summary>
    /// Points HOME and XDG_CONFIG_HOME at a scratch folder before any test runs, so no test touches
    /// the real user's folders, and runs App headless.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Home = Directory.CreateTempSubdirectory("telmevex-home").FullName;

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Waits until condition holds; a file that is not there yet counts as not yet.
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            bool Check()
            {
                try { return condition(); }
                catch (IOException) { return false; }
            }
            for (var end = DateTime.Now.AddSeconds(seconds); !Check() && DateTime.Now < end;)
                Thread.Sleep(100);
            Assert.True(Check());
        }
    }

    public class RecordingHandler : IProgressHandler
    {
        public readonly List<int> Progress = new();
        public string ETA = "";
        public void SetStatus(string value) { }
        public void SetETA(string value) => ETA = value;
        public void SetProgress(int value) => Progress.Add(value);
        public void OnError(Exception e) => throw e;
    }
}
