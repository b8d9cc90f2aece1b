namespace TelmeVex.DataModel
{
    /// <summary>
    /// The stage-2 manifest: where launcher.jar is, its checksum and the Java version it needs.
    /// </summary>
    public class RuntimeModel : AbstractJSONObject<RuntimeModel>
    {
        public string DownloadUrl { get; set; } = "";
        public string Sha256Sum { get; set; } = "";
        public string JavaVersion { get; set; } = "";
    }
}
