using System.Runtime.InteropServices;

namespace TelmeVex.DataModel
{
    /// <summary>
    /// The list of Java runtimes that the server offers.
    /// </summary>
    public class MinecraftRuntimes : AbstractJSONObject<MinecraftRuntimes>
    {
        public List<RuntimePlatform> Runtimes { get; set; } = new();

        /// <summary>
        /// The runtime for this OS and architecture in the Java version that stage 2 needs, or null.
        /// Arm64 runtimes are taken only where the remote configuration allows them for this OS.
        /// </summary>
        public RuntimePlatform? GetRuntimeForCurrentOS(RuntimeModel runtimeModel)
        {
            CrystalEnv.OS os = CrystalEnv.GetCurrentOS();
            bool armSupported = os switch
            {
                CrystalEnv.OS.Windows => CrystalEnv.IS_ARM_JAVA_SUPPORTED_WIN,
                CrystalEnv.OS.Linux => CrystalEnv.IS_ARM_JAVA_SUPPORTED_LNX,
                _ => CrystalEnv.IS_ARM_JAVA_SUPPORTED
            };
            string arch = armSupported && RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            return Runtimes.Find(r => r.OS == os.ToString() && r.Arch == arch && r.Version == runtimeModel.JavaVersion);
        }

        public class RuntimePlatform
        {
            public string OS { get; set; } = "";
            public string Arch { get; set; } = "";
            public string Version { get; set; } = "";
            public string Url { get; set; } = "";
            public string Sha256 { get; set; } = "";
            // The archive's name, .tar.gz or .zip.
            public string FileName { get; set; } = "";
            // The executable inside the archive: bin/javaw.exe on Windows, bin/java elsewhere.
            public string ExecPath { get; set; } = "";

            public string BaseDirPath => Path.Combine(CrystalEnv.GetInstallationDir(), "Runtimes", $"java-{Version}-{Arch}");
            public string FullExecPath => Path.Combine(BaseDirPath, ExecPath);
            private string MarkerPath => Path.Combine(BaseDirPath, ".installed");

            // The marker records the Sha256 of the unpacked archive, so a new one is installed again.
            public void MarkAsInstalled() => File.WriteAllText(MarkerPath, Sha256);

            public bool IsInstalled() =>
                File.Exists(MarkerPath) && File.ReadAllText(MarkerPath) == Sha256 && File.Exists(FullExecPath);
        }
    }
}
