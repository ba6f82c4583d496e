/*
 * Plain data holders: updater settings with their defaults, and one manifest entry describing a
 * file by path, download URL, byte size and SHA-256 hash.
 */
namespace RustPluginUpdaterNet48
{
    internal sealed class UpdaterConfig
    {
        public string BaseUrl = "http://203.0.113.10:8088/";
        public string BackupBaseUrl = "";
        public string ApiKey = "";
        public string GameExe = "RustClient.exe";
        public string PluginsPath = "BepInEx\\plugins";
        public string ConfigPath = "BepInEx\\config";
        public bool LaunchAfterUpdate = true;
        public bool DeleteUnknownPlugins = true;
        public bool AllowSelfUpdate = true;
    }

    internal sealed class ManifestFile
    {
        public string Path;
        public string Url;
        public long Size;
        public string Sha256;
    }
}
