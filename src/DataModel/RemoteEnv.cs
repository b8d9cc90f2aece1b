namespace TelmeVex.DataModel
{
    /// <summary>
    /// The remote configuration, fetched from CrystalEnv.BOOTSTRAP_ENVIRONMENT_URL.
    /// </summary>
    public class RemoteEnv : AbstractJSONObject<RemoteEnv>
    {
        public int BootstrapMinVersion { get; set; }
        public string LauncherDownloadPage { get; set; } = "";
        public string BootstrapManifest { get; set; } = "";
        public string MinecraftRuntimes { get; set; } = "";
        public bool SupportsArmJava { get; set; }
        public bool SupportsArmJavaLinux { get; set; }
        public bool SupportsArmJavaWindows { get; set; }
    }
}
