namespace NightmareClan.Plugin;

/// <summary>
/// Identity metadata consumed by the BepInEx [BepInPlugin] attribute.
/// </summary>
internal static class MyPluginInfo
{
    /// <summary>
    /// BepInEx identifies the plugin and its dependents by this GUID.
    /// </summary>
    public const string PLUGIN_GUID = "NightmareMods.NightmareClan";
    public const string PLUGIN_NAME = "NightmareClan";
    public const string PLUGIN_VERSION = "0.5.0";
}
