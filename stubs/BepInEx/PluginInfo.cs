// Stand-in for BepInEx 5 (BepInEx.dll): PluginInfo, what the chainloader knows of one plugin.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; }
        // Full type name of the plugin class in its assembly.
        public string TypeName { get; set; }
        // Path of the plugin's assembly file.
        public string Location { get; set; }
        // The plugin component, once created.
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}
