// Stand-in for the LethalModDataLib mod (not the mod itself): finds the [ModData] fields of every
// plugin. The scan of all plugins reads each plugin's instance without checking it: a plugin
// without instance throws, and the plugins after it are never registered.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using LethalModDataLib.Attributes;

namespace LethalModDataLib.Features
{
    public static partial class ModDataAttributeCollector
    {
        private const BindingFlags Fields = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static void RegisterModDataAttributes()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                {
                    RegisterModDataAttributes(info.Metadata.GUID, type, null, null);
                }
            }
        }

        public static void DeRegisterModDataAttributes()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                {
                    DeRegisterModDataAttributes(type);
                }
            }
        }

        // Registers the [ModData] static fields of one type under the plugin's GUID (instance and
        // key suffix unused for static fields).
        public static void RegisterModDataAttributes(string guid, Type type, object instance, string keySuffix)
        {
            foreach (FieldInfo field in type.GetFields(Fields))
            {
                if (field.IsDefined(typeof(ModDataAttribute), false))
                    ModDataHandler.ModDataValues[guid + "." + type.FullName + "." + field.Name + keySuffix] = field;
            }
        }

        public static void DeRegisterModDataAttributes(Type type)
        {
            foreach (var pair in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, FieldInfo>>(ModDataHandler.ModDataValues))
            {
                if (pair.Value.DeclaringType == type) ModDataHandler.ModDataValues.Remove(pair.Key);
            }
        }
    }
}
