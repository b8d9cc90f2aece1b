/*
 * End-to-end tests that start a stub HTTP server script and the built program as child processes,
 * each with its own temporary HOME, and then inspect the files and log that the program leaves in
 * its install folder. StartServer waits until the stub answers before returning its base URL.
 * StartProgram then seeds the install folder and points the program at that URL through
 * CL_ENVIRONMENT_URL. Every started process is recorded in Processes so that Dispose can kill any
 * that are still running.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using TelmeVex.DataModel;

namespace TelmeVex.Tests
{
    /// <summary>
    /// Runs the built program as a child process on the X display against stubs/serve.sh, with an
    /// install folder that holds a stale launcher.jar, so that it is not a first run.
    /// </summary>
    public class BootstrapTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh folder, so install folders never overlap between tests.
        /// </summary>
        private readonly string Home = Directory.CreateTempSubdirectory("telmevex-e2e").FullName;
        private string InstallDir => Path.Combine(Home, ".config", "Crystal-Launcher");
        private readonly List<Process> Processes = new();
        /// <summary>
        /// This is read only when StartProgram runs, so a test must change it before starting the
        /// program.
        /// </summary>
        private string ProgramSearchPath = Environment.GetEnvironmentVariable("PATH")!;

        private string StartServer(int minVersion)
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build output folder until it finds the directory that contains
            // stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root)!;
            // The port is chosen here and given to serve.sh as its only argument; new
            // Uri(url).Port recovers it from the URL.
            string url = $"http://127.0.0.1:{TestEnv.FreePort()}/";
            var info = new ProcessStartInfo("bash", [Path.Combine(root, "stubs", "serve.sh"), new Uri(url).Port.ToString()])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The stub takes its required minimum version from this variable; the outdated test
            // sets it one above the program's version.
            info.Environment["STUB_MIN_VERSION"] = minVersion.ToString();
            Processes.Add(Process.Start(info)!);
            using var client = new HttpClient();
            // Polls until a GET completes without an exception. Any HTTP status counts, since
            // IsCompletedSuccessfully does not look at the response code.
            TestEnv.WaitFor(() => client.GetAsync(url + "environment.json").ContinueWith(t => t.IsCompletedSuccessfully).Result);
            return url;
        }

        private Process StartProgram(string serverUrl, params string[] args)
        {
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
            Directory.CreateDirectory(InstallDir);
            // With an existing launcher.jar the run counts as a later start. The tests check
            // whether this content was replaced.
            File.WriteAllText(Path.Combine(InstallDir, "launcher.jar"), "stale");
            // Lets the tests confirm that the program starts a new log instead of appending to
            // this one.
            File.WriteAllText(Path.Combine(InstallDir, "bootstrap.log"), "old log\r\n");
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TelmeVex"), args) { WorkingDirectory = Home };
            info.Environment["HOME"] = Home;
            // HOME and XDG_CONFIG_HOME together place the install folder under
            // Home/.config/Crystal-Launcher.
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            info.Environment["CL_ENVIRONMENT_URL"] = serverUrl + "environment.json";
            info.Environment["PATH"] = ProgramSearchPath;
            Process program = Process.Start(info)!;
            Processes.Add(program);
            return program;
        }

        /// <summary>
        /// The log is read again on every access, so WaitFor polls see new output.
        /// </summary>
        private string Log => File.ReadAllText(Path.Combine(InstallDir, "bootstrap.log"));

        [Fact]
        public async Task LaterStart_InstallsRuntimeAndItselfAndHandsOverToStage2()
        {
            string url = StartServer(CrystalEnv.BOOTSTRAP_VERSION);
            Process program = StartProgram(url, "--server", "play.example");

            Assert.True(program.WaitForExit(60_000));
            Assert.Equal(0, program.ExitCode);
            string argsFile = Path.Combine(InstallDir, "java-args.txt");
            // The file is polled for even after the program has exited, rather than checked once.
            TestEnv.WaitFor(() => File.Exists(argsFile));
            // Expected lines in order: working directory, JVM options, classpath, main class, then
            // the arguments passed to the program.
            Assert.Equal(new[] {
                InstallDir, "-Dfile.encoding=UTF-8", "-Djava.net.preferIPv4Stack=true", "-Xmx256M", "-Xms128M",
                "-Dcrystal.wrapper.version=" + CrystalEnv.BOOTSTRAP_VERSION, "-Dcrystal.wrapper.graphicscard=",
                "-cp", "launcher.jar", "ovh.crystallauncher.crystalwrapper.Main", "--server", "play.example"
            }, File.ReadAllLines(argsFile));

            using var client = new HttpClient();
            var manifest = JsonSerializer.Deserialize<RuntimeModel>(await client.GetStringAsync(url + "manifest.json"))!;
            // A lowercase hex SHA-256 matching the manifest shows that the stale jar was replaced.
            Assert.Equal(manifest.Sha256Sum, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(InstallDir, "launcher.jar")))));
            // Exactly one .installed marker must exist anywhere under Runtimes.
            Assert.Single(Directory.GetFiles(Path.Combine(InstallDir, "Runtimes"), ".installed", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(InstallDir, "launcherPreLoader.exe")));
            Assert.True(File.Exists(Path.Combine(InstallDir, "launcherPreLoader.ico")));
            Assert.Contains("URL=file://" + Path.Combine(InstallDir, "launcherPreLoader.exe"),
                File.ReadAllText(Path.Combine(Home, "Desktop", "Crystal Launcher.url")));
            Assert.DoesNotContain("old log", Log);
            Assert.Contains("Started from: " + Home, Log);
            Assert.Contains("Successfully installed runtime!", Log);
        }

        [Fact]
        public void OutdatedBootstrap_ShowsTheDownloadPageAndDownloadsNothing()
        {
            string url = StartServer(CrystalEnv.BOOTSTRAP_VERSION + 1);
            StartProgram(url);

            TestEnv.WaitFor(() => Log.Contains("Exception:"));
            Assert.Contains("Outdated bootstrap version! \n\nPlease visit " + url + "download", Log);
            // No Downloads folder and an untouched jar show that nothing was fetched.
            Assert.False(Directory.Exists(Path.Combine(InstallDir, "Downloads")));
            Assert.Equal("stale", File.ReadAllText(Path.Combine(InstallDir, "launcher.jar")));
        }

        [Fact]
        public void ErrorInTheErrorView_ShowsThereAndTheProgramStaysUp()
        {
            // Home holds no executables, so a lookup of xdg-open on this PATH fails.
            ProgramSearchPath = Home;   // no xdg-open for "Open log file"
            // No server listens on this free port, so the program fails and shows its error view.
            Process program = StartProgram($"http://127.0.0.1:{TestEnv.FreePort()}/");
            TestEnv.WaitFor(() => Log.Contains("Exception:"));
            Thread.Sleep(1000);         // the window grows to the error view

            // With --sync, xdotool blocks until a window of this process with that name exists,
            // then prints its id as the first line.
            var search = Process.Start(new ProcessStartInfo("xdotool", ["search", "--sync", "--pid", program.Id.ToString(), "--name", "Crystal Launcher Updater"]) { RedirectStandardOutput = true })!;
            string window = search.StandardOutput.ReadLine()!;
            // The click at window coordinates 335,211 is expected to trigger the log-opening
            // action whose failure the next wait looks for.
            Process.Start("xdotool", ["mousemove", "--window", window, "335", "211", "click", "1"]).WaitForExit();

            TestEnv.WaitFor(() => Log.Contains("Exception:\nException has been thrown by the target of an invocation.\n-- An error occurred trying to start process 'xdg-open'"));
            // The failed launch must be reported in the log without ending the program.
            Assert.False(program.HasExited);
        }

        public void Dispose()
        {
            foreach (Process process in Processes)
            {
                // Only processes that are still running are killed, but every process is disposed.
                if (!process.HasExited)
                    process.Kill();
                process.Dispose();
            }
        }
    }
}
