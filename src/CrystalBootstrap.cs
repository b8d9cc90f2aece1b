/*
 * Runs the launcher's first stage. It reads a remote environment document and checks that this
 * bootstrap's version meets the required minimum, then loads the launcher manifest and the runtime
 * list to pick a Java runtime for the current system. When not running from the installation
 * directory, it copies its own executable and icon there and puts a desktop shortcut to the copy.
 * It downloads and extracts the runtime if that is not marked installed, downloads the
 * second-stage jar, starts it with Java and exits. StartBootstrap runs all of this on a background
 * task and passes any exception to the shared progress handler.
 */
using TelmeVex.DataModel;
using TelmeVex.Interfaces;
using TelmeVex.IO;
using TelmeVex.Source.WinTools;
using System.Diagnostics;
using System.Reflection;

namespace TelmeVex
{
    public class CrystalBootstrap
    {
        /// <summary>
        /// Receives status text and download and extraction progress; when started through
        /// StartBootstrap it is the same object as Program.Handler.
        /// </summary>
        private IProgressHandler Handler;

        public CrystalBootstrap(IProgressHandler handler) { Handler = handler; }

        /// <summary>
        /// Program.Handler must be set before this is called, because the instance and the error
        /// path both use it. The method returns at once while Start runs on a pool task, so callers
        /// never wait for it, and failures surface only through OnError.
        /// </summary>
        public static void StartBootstrap()
        {
            if (Program.Handler == null)
            {
                throw new Exception("Program.Handler cannot be null!");
            }
            CrystalBootstrap bootstrap = new(Program.Handler);
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    await bootstrap.Start();
                } catch (Exception e)
                {
                    Program.Handler.OnError(e);
                }

            });
        }

        private async Task Start()
        {
            // Get remote environment...
            Handler.SetStatus("Fetching remote configuration...");
            #pragma warning disable IL2026
            RemoteEnv remoteEnv = await AbstractJSONObject<RemoteEnv>.FetchJsonAsync(CrystalEnv.BOOTSTRAP_ENVIRONMENT_URL);
            #pragma warning restore IL2026
            // Everything after this depends on the remote minimum version. For example, a remote
            // minimum of 5 with a BOOTSTRAP_VERSION of 4 stops here, with the download page in the
            // message.
            if (CrystalEnv.BOOTSTRAP_VERSION < remoteEnv.BootstrapMinVersion)
            {
                throw new Exception("Outdated bootstrap version! \n\nPlease visit " + remoteEnv.LauncherDownloadPage + " to download newer version!");
            }
            // These static settings must be written before the fetches below, which read the
            // manifest and runtimes URLs from CrystalEnv rather than from remoteEnv.
            CrystalEnv.BOOTSTRAP_MANIFEST_URL = remoteEnv.BootstrapManifest;
            CrystalEnv.MINECRAFT_RUNTIMES_URL = remoteEnv.MinecraftRuntimes;
            CrystalEnv.IS_ARM_JAVA_SUPPORTED = remoteEnv.SupportsArmJava;
            CrystalEnv.IS_ARM_JAVA_SUPPORTED_LNX = remoteEnv.SupportsArmJavaLinux;
            CrystalEnv.IS_ARM_JAVA_SUPPORTED_WIN = remoteEnv.SupportsArmJavaWindows;


            Program.LogWritter?.WriteLine("BOOTSTRAP_MANIFEST_URL -> " + CrystalEnv.BOOTSTRAP_MANIFEST_URL);
            Program.LogWritter?.WriteLine("MINECRAFT_RUNTIMES_URL -> " + CrystalEnv.MINECRAFT_RUNTIMES_URL);
            Program.LogWritter?.WriteLine($"IS_ARM_JAVA_SUPPORTED  -> {CrystalEnv.IS_ARM_JAVA_SUPPORTED}");
            // Fetch launcher JSON from HTTP...
            Handler.SetStatus("Checking for updates...");
            #pragma warning disable IL2026
            RuntimeModel runtimeModel = await AbstractJSONObject<RuntimeModel>.FetchJsonAsync(CrystalEnv.BOOTSTRAP_MANIFEST_URL);
            // JRE fetching
            Handler.SetStatus("Checking for Java runtime updates...");
            MinecraftRuntimes minecraftRuntimes = await AbstractJSONObject<MinecraftRuntimes>.FetchJsonAsync(CrystalEnv.MINECRAFT_RUNTIMES_URL);
            #pragma warning restore IL2026
            // Which runtime is chosen depends on the Java version named in the launcher manifest.
            // A null result, meaning no matching entry, ends the bootstrap.
            MinecraftRuntimes.RuntimePlatform currentRuntime = minecraftRuntimes.GetRuntimeForCurrentOS(runtimeModel)
                ?? throw new Exception("No Java " + runtimeModel.JavaVersion + " runtime is offered for this system!");
            Program.LogWritter?.WriteLine("Runtime path: " + currentRuntime.FullExecPath);
            // This one directory serves as download root, self-install target and second-stage
            // working directory, and it also holds bootstrap.log.
            string launcherDir = CrystalEnv.GetInstallationDir(); // init launcher directory...

            // Self-install happens only when there is a real executable path and no debugger is
            // attached, so debug runs leave the desktop untouched.
            if (Environment.ProcessPath != null && !Debugger.IsAttached)
            {
                string execPath = Environment.ProcessPath;
                if (!PathUtils.PathEquals(Path.GetDirectoryName(execPath), launcherDir))
                {
                    string movePath = Path.Combine(launcherDir, "launcherPreLoader.exe");
                    string iconPath = Path.Combine(launcherDir, "launcherPreLoader.ico");

                    // Any earlier copy is removed first, so the copy holds the bytes of the
                    // executable that is running now.
                    if (File.Exists(movePath))
                        File.Delete(movePath);

                    File.WriteAllBytes(movePath, File.ReadAllBytes(execPath));

                    // The icon comes from an embedded resource. If that resource is absent, no
                    // icon file is written, but the shortcut is still created pointing at
                    // iconPath.
                    using (Stream? stream = typeof(CrystalBootstrap).Assembly.GetManifestResourceStream("TelmeVex.Res.icon.ico"))
                    {
                        if (stream != null)
                        {
                            byte[] data = new byte[stream.Length];
                            stream.Read(data, 0, data.Length);
                            File.WriteAllBytes(iconPath, data);
                        }
                    }

                    ShortcutMaker.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Crystal Launcher.url"), movePath, iconPath);
                }
            }


            // check if runtime is installed, if not -> download & install...
            if (!currentRuntime.IsInstalled())
            {
                Handler.SetStatus("Downloading Java " + currentRuntime.Version + "...");
                // The archive is saved under Downloads with the runtime's own file name, and the
                // hash check is left to the downloader. A false result is only logged, and
                // execution continues to the jar download.
                string targetDir = Path.Combine(launcherDir, "Downloads", currentRuntime.FileName);
                // something went wrong :C
                if (!await FileDownloader.DownloadFileWithProgressAsync(currentRuntime.Url, targetDir, currentRuntime.Sha256, Handler))
                {
                    Program.LogWritter?.WriteLine("Unable to download runtime files!");
                }
                else
                {
                    // extract files...
                    if (currentRuntime.FileName.ToLower().EndsWith(".tar.gz"))
                        ArchiveUtils.ExtractTarGzWithProgress(targetDir, currentRuntime.BaseDirPath, Handler);
                    else
                        ArchiveUtils.ExtractZipWithProgress(targetDir, currentRuntime.BaseDirPath, Handler);


                    // mark environment as successfully installed
                    currentRuntime.MarkAsInstalled();
                    // If the runtime still does not report as installed after marking, the
                    // bootstrap stops here rather than launching with it.
                    if (!currentRuntime.IsInstalled())
                    {
                        throw new Exception("Unable to install runtime files");
                    }
                    Handler.SetStatus("Successfully installed runtime!");
                }
            }
            // run actual launcher 2nd stage!
            // first download file!!
            string launcherJarPath = Path.Combine(launcherDir, "launcher.jar");
            // The jar download is made on every start, using the manifest's checksum. Unlike the
            // runtime download, a failure here is fatal.
            if (!await FileDownloader.DownloadFileWithProgressAsync(runtimeModel.DownloadUrl, launcherJarPath, runtimeModel.Sha256Sum, Handler))
            {
                throw new Exception("Unable to download 2nd stage launcher jar!");
            }
            Handler.SetStatus("Starting launcher stage 2...");
            {
                // Only a value of exactly "1" turns verbose mode on. Java then runs through
                // cmd.exe in a visible console, followed by a pause so the output stays readable
                // after the JVM exits.
                bool isVerbose = Environment.GetEnvironmentVariable("CL_VERBOSE") == "1";


                using Process proc = new();
                if (isVerbose)
                {
                    Handler.SetStatus("Verbose mode enabled!");
                    proc.StartInfo.FileName = "cmd.exe";
                    proc.StartInfo.ArgumentList.Add("/c");
                    Handler.SetStatus("Changing javaw.exe to java.exe for debug output...");
                    // The configured executable's file name is swapped for java.exe in the same
                    // directory; the check below stops the bootstrap if that file is absent.
                    string exePath = Path.Combine(Path.GetDirectoryName(currentRuntime.FullExecPath), "java.exe");
                    Handler.SetStatus("New exe path: " + exePath);
                    if (!File.Exists(exePath))
                    {
                        throw new Exception("Executable " + exePath + " doesn't exists. Verbose mode cannot be enabled!");
                    }
                    proc.StartInfo.ArgumentList.Add(exePath);
                }
                else proc.StartInfo.FileName = currentRuntime.FullExecPath;
                // JVM options have to come before -cp and the main class; anything placed after
                // the class name is passed to the program instead.
                proc.StartInfo.ArgumentList.Add("-Dfile.encoding=UTF-8");
                proc.StartInfo.ArgumentList.Add("-Djava.net.preferIPv4Stack=true");

                proc.StartInfo.ArgumentList.Add("-Xmx256M");
                proc.StartInfo.ArgumentList.Add("-Xms128M");
                if (CrystalEnv.GetCurrentOS() == CrystalEnv.OS.Windows)
                {
                    proc.StartInfo.ArgumentList.Add("-Duser.home=" + Path.Combine(launcherDir, "UserHome"));
                    proc.StartInfo.ArgumentList.Add("-Djava.io.tmpdir=" + Path.Combine(launcherDir, "UserHome", "Temp"));
                }

                if (CrystalEnv.GetCurrentOS() == CrystalEnv.OS.OSX)
                {
                    proc.StartInfo.ArgumentList.Add("-Xdock:name=Crystal Launcher");
                    if (Debugger.IsAttached)
                    {
                        proc.StartInfo.ArgumentList.Add("-Xdock:icon=" + Path.Combine(Environment.CurrentDirectory, "application.icns"));
                    }
                    else
                    {
                        // Outside a debugger, the icon is looked up in Resources, one level above
                        // the base directory. For example, a base of App.app/Contents/MacOS/ trims
                        // to .../MacOS, whose parent gives
                        // App.app/Contents/Resources/application.icns.
                        proc.StartInfo.ArgumentList.Add("-Xdock:icon=" + Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppDomain.CurrentDomain.BaseDirectory)), "Resources", "application.icns"));
                    }
                }
                proc.StartInfo.ArgumentList.Add("-Dcrystal.wrapper.version=" + CrystalEnv.BOOTSTRAP_VERSION);
                proc.StartInfo.ArgumentList.Add("-Dcrystal.wrapper.graphicscard=" + HWInfo.GetGPUHex());
                proc.StartInfo.ArgumentList.Add("-cp");
                // This relative classpath resolves against WorkingDirectory, which is set to
                // launcherDir below, where the jar was saved.
                proc.StartInfo.ArgumentList.Add("launcher.jar");
                proc.StartInfo.ArgumentList.Add("ovh.crystallauncher.crystalwrapper.Main");
                // Index 0 is this program's own path, so forwarding starts at 1. Each later
                // argument reaches the second stage after the main class.
                string[] args = Environment.GetCommandLineArgs();
                if (args.Length > 1)
                {
                    for (int i = 1; i != args.Length; i++)
                    {
                        Program.LogWritter?.WriteLine("Added additional argument: " + args[i]);
                        proc.StartInfo.ArgumentList.Add(args[i]);
                    }
                }
                if (isVerbose)
                {
                    // These two tokens go to cmd, not Java, so they must follow the main class
                    // and the extra command-line arguments.
                    proc.StartInfo.ArgumentList.Add("&");
                    proc.StartInfo.ArgumentList.Add("pause");
                }
                proc.StartInfo.WorkingDirectory = launcherDir;

                if (isVerbose)
                {
                    proc.StartInfo.CreateNoWindow = false;
                }
                else
                {
                    // CreateNoWindow only hides the console when UseShellExecute is false. The
                    // verbose path leaves it false, so the cmd window appears.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                }

                proc.Start();
                // The process exits straight after starting the child, without waiting for the
                // second stage.
                Environment.Exit(0);
            }
        }
    }
}
