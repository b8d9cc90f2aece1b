using System.Diagnostics;

namespace TelmeVex.DataModel
{
    public static class CrystalEnv
    {
        public const int BOOTSTRAP_VERSION = 1;

        // The remote configuration; CL_ENVIRONMENT_URL points it elsewhere.
        public static string BOOTSTRAP_ENVIRONMENT_URL =>
            Environment.GetEnvironmentVariable("CL_ENVIRONMENT_URL") ?? "http://localhost:8080/environment.json";

        // Set by CrystalBootstrap.Start from the remote configuration.
        public static string BOOTSTRAP_MANIFEST_URL = "";
        public static string MINECRAFT_RUNTIMES_URL = "";
        public static bool IS_ARM_JAVA_SUPPORTED;
        public static bool IS_ARM_JAVA_SUPPORTED_LNX;
        public static bool IS_ARM_JAVA_SUPPORTED_WIN;

        public const bool DEBUGGER_ERROR_HANDLING_TEST = false;

        public enum OS { Windows, Linux, OSX }

        public static OS GetCurrentOS()
        {
            if (OperatingSystem.IsWindows()) return OS.Windows;
            return OperatingSystem.IsMacOS() ? OS.OSX : OS.Linux;
        }

        private static string AppDataDir =>
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);

        // Kept outside the install folder, so that the next start finds the chosen folder.
        private static string ChosenDirFile => Path.Combine(AppDataDir, "Crystal-Launcher.path");

        public static string GetInstallationDir()
        {
            string dir = File.Exists(ChosenDirFile) ? File.ReadAllText(ChosenDirFile).Trim() : Path.Combine(AppDataDir, "Crystal-Launcher");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Keeps the chosen install folder; null restores the default.
        /// </summary>
        public static void SetInstallationDir(string? path)
        {
            if (path == null)
                File.Delete(ChosenDirFile);
            else
                File.WriteAllText(ChosenDirFile, path);
            Program.LogWritter?.UpdateLogFilePath();
        }

        // launcher.jar is the last file that the bootstrap downloads.
        public static bool IsFirstRun() => !File.Exists(Path.Combine(GetInstallationDir(), "launcher.jar"));

        public static void OpenFile(string path)
        {
            if (GetCurrentOS() == OS.Windows)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else
                Process.Start(GetCurrentOS() == OS.OSX ? "open" : "xdg-open", new[] { path });
        }

        public static bool IsAsciiOnly(string value) => value.All(char.IsAscii);
    }
}
