/*
 * Load sets Installed when the plugin's manifest.json exists locally.
 */
namespace Neptune.Updater
{
    public enum PluginState
    {
        NotInstalled,
        Installed
    }
}
