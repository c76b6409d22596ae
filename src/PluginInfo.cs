/*
 * Constant identity values for the plugin: its GUID, name and version.
 */
namespace REPOPerformance
{
    internal static class PluginInfo
    {
        public const string Guid = "com.examplemodder.repoperformance";
        public const string Name = "REPOPerformance";
        public const string Version = "0.1.4";
    }
}
