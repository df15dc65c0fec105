// Stand-in for BepInEx 5 (BepInEx.dll): BaseUnityPlugin, the base class of every plugin. As in
// BepInEx, its constructor reads [BepInPlugin] and sets Info, Logger and Config.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var attrs = (BepInPlugin[])type.GetCustomAttributes(typeof(BepInPlugin), false);
            if (attrs.Length == 0)
                throw new InvalidOperationException("Can't create an instance of " + type.FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            BepInPlugin metadata = attrs[0];

            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                Info = info;
            }
            else
            {
                // This stub fills no process list, unlike BepInEx, whose PluginInfo built here
                // also records the plugin's [BepInProcess] filters.
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Instance = this,
                    Dependencies = (BepInDependency[])type.GetCustomAttributes(typeof(BepInDependency), true),
                    TypeName = type.FullName,
                    Location = type.Assembly.Location
                };
            }

            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
