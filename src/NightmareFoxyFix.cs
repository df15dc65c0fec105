/*
 * Harmony patches make a third-party config type use the host's values on clients. On the host, a
 * prefix on OnRequestSync writes a format number, a count and one tagged value per setting, then
 * sends them as a named message to the requesting client; the original sync method is skipped. On
 * a client, a postfix on ConnectClientToPlayerObject registers the handler. When the message
 * arrives, the handler checks the format, reads the values, binds them into an in-memory
 * ConfigFile inside a new Config object, and swaps that object in as Instance. Apply must run
 * first because it fills the reflection fields that both sides use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace PeldaRex
{
    // NightmareFoxy : les 13 réglages du lobby (MAX_SPEED, FLASHLIGHT_SLOW_DOWN_MODIFIER,
    // FOXY_DAMAGES, HOWLING_STRENGHT, ACTIVATE_CONSTANT_LOOK, RARITY, MIN_AMOUNT_HOWL,
    // MAX_AMOUNT_HOWL, SPEED_FOXY_KILLS, SPEED_FOXY_DAMAGES, SPEED_MULTIPLIER,
    // CHANCE_NEXT_PHASE, TIME_TO_SLOW_DOWN) doivent venir de la machine qui héberge.
    //
    // La correction :
    //   - côté hôte : OnRequestSync du mod est remplacée par l'envoi des 13 valeurs
    //     de l'hôte au joueur concerné ;
    //   - côté client : à la connexion, écouter le message et, à l'arrivée,
    //     remplacer l'instance de config par des entrées EN MÉMOIRE (jamais
    //     écrites sur disque).
    internal static class NightmareFoxyFix
    {
        /// <summary>
        /// The same name is used for SendNamedMessage on the host and RegisterNamedMessageHandler
        /// on the client, so both sides must agree on it.
        /// </summary>
        private const string Channel = "PeldaRex.NightmareFoxy.HostConfig";
        /// <summary>
        /// Written as the first int of every message; the receiver rejects any other value before
        /// reading further.
        /// </summary>
        private const int Format = 1;

        // Les 13 réglages sérialisés du mod.
        private static readonly string[] Names = new string[]
        {
            "MAX_SPEED", "CHANCE_NEXT_PHASE", "SPEED_MULTIPLIER", "TIME_TO_SLOW_DOWN",
            "RARITY", "MIN_AMOUNT_HOWL", "MAX_AMOUNT_HOWL", "SPEED_FOXY_KILLS",
            "SPEED_FOXY_DAMAGES", "FOXY_DAMAGES", "HOWLING_STRENGHT",
            "FLASHLIGHT_SLOW_DOWN_MODIFIER", "ACTIVATE_CONSTANT_LOOK"
        };

        /// <summary>
        /// Set by Apply and shared by both the host and client paths; the static Instance, Default
        /// and Synced properties are read with a null target.
        /// </summary>
        private static Type _config;
        private static PropertyInfo _instance, _default, _synced;
        /// <summary>
        /// Filled in Names order; both sides index values by that order, so the order of Names is
        /// the wire order.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> Props = new Dictionary<string, PropertyInfo>();

        // Config en mémoire pour les valeurs de l'hôte : CET objet-là ne
        // touche jamais le disque (SaveOnConfigSet coupé ; on ne l'enregistre
        // jamais), le fichier de l'hôte non plus.
        private static ConfigFile _memory;
        /// <summary>
        /// Cached open generic Bind(ConfigDefinition, T, ConfigDescription), looked up once
        /// together with _memory.
        /// </summary>
        private static MethodInfo _bindGeneric;

        internal static bool Apply(Harmony h)
        {
            // A null result means the Config type is absent, and nothing is patched.
            _config = TypeIndex.Find("NightmareFoxyLC.Configurations.Config");
            if (_config == null)
            {
                return false;
            }
            // Instance, Default and Synced are looked up on the base type of Config, not on Config
            // itself.
            Type baseType = _config.BaseType;
            _instance = baseType != null ? AccessTools.Property(baseType, "Instance") : null;
            _default = baseType != null ? AccessTools.Property(baseType, "Default") : null;
            _synced = baseType != null ? AccessTools.Property(baseType, "Synced") : null;

            // si un nom n'existe plus (assembly différent) : on n'envoie rien,
            // mais l'envoi de OnRequestSync reste coupé.
            foreach (string name in Names)
            {
                PropertyInfo p = AccessTools.Property(_config, name);
                if (p == null)
                {
                    Plugin.Log.LogWarning("NightmareFoxy : réglage « " + name + " » introuvable (version différente ?) : envoi coupé, rien d'autre ne change.");
                    // Properties already stored in Props stay there, but only the Skip prefix is
                    // installed, so they are never used.
                    return ApplySkipOnly(h);
                }
                Props[name] = p;
            }

            MethodInfo onRequestSync = AccessTools.Method(_config, "OnRequestSync");
            MethodInfo connect = AccessTools.Method(typeof(PlayerControllerB), "ConnectClientToPlayerObject");
            // If any of these is missing, Apply returns false without installing any patch, not
            // even Skip.
            if (onRequestSync == null || connect == null || _instance == null || _default == null || _synced == null)
            {
                return false;
            }

            // The prefix replaces the original method: HostSend returns false on every path.
            h.Patch(onRequestSync, prefix: new HarmonyMethod(typeof(NightmareFoxyFix), nameof(HostSend)));
            // A postfix runs after the player object is connected, so NetworkManager already knows
            // whether this machine is host or client.
            h.Patch(connect, postfix: new HarmonyMethod(typeof(NightmareFoxyFix), nameof(ClientListen)));
            return true;
        }

        // Si des propriétés de Config manquent, on coupe quand même l'envoi.
        private static bool ApplySkipOnly(Harmony h)
        {
            MethodInfo onRequestSync = AccessTools.Method(_config, "OnRequestSync");
            if (onRequestSync == null) return false; // type introuvable : rien coupé
            // Harmony skips the original when a prefix returns false, so no sync is sent at all.
            h.Patch(onRequestSync, prefix: new HarmonyMethod(typeof(NightmareFoxyFix), nameof(Skip)));
            return true;
        }

        private static bool Skip()
        {
            return false;
        }

        // Préfixe de OnRequestSync : envoyer les 13 valeurs de l'hôte à ce
        // joueur ; l'appel original n'est jamais exécuté.
        private static bool HostSend(ulong clientId)
        {
            // Every path returns false, so the original OnRequestSync never runs; a non-host
            // simply sends nothing.
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null || !manager.IsHost) return false;

                object cfg = _instance.GetValue(null, null);
                if (cfg == null) return false;

                // The payload is at most 4 + 4 + 13 × (1 + 4) = 73 bytes, well under the 256-byte
                // buffer.
                FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp);
                try
                {
                    int version = Format;
                    writer.WriteValueSafe(ref version);
                    int count = Names.Length;
                    writer.WriteValueSafe(ref count);
                    List<string> summary = new List<string>();
                    foreach (string name in Names)
                    {
                        // The property holds a ConfigEntry; BoxedValue gives its value boxed as
                        // float, int or bool.
                        object value = ((ConfigEntryBase)Props[name].GetValue(cfg, null)).BoxedValue;
                        if (value is float)
                        {
                            // Tag 0 = float, 1 = int, 2 = bool; OnHostConfig reads the same tags
                            // in the same order.
                            float f = (float)value; byte tag = 0; writer.WriteValueSafe(ref tag); writer.WriteValueSafe(ref f);
                        }
                        else if (value is int)
                        {
                            int i = (int)value; byte tag = 1; writer.WriteValueSafe(ref tag); writer.WriteValueSafe(ref i);
                        }
                        else if (value is bool)
                        {
                            bool b = (bool)value; byte tag = 2; writer.WriteValueSafe(ref tag); writer.WriteValueSafe(ref b);
                        }
                        else
                        {
                            // type non prévu : rien envoyé
                            Plugin.Log.LogWarning("NightmareFoxy : type inattendu pour « " + name + " » : rien envoyé.");
                            // Leaves the method with a partly written buffer that is never sent;
                            // the finally block still disposes it.
                            return false;
                        }
                        // Only these three values go into the log line; the summary has no effect
                        // on the payload.
                        if (name == "MAX_SPEED" || name == "FOXY_DAMAGES" || name == "SPEED_FOXY_KILLS")
                        {
                            summary.Add(name + "=" + value);
                        }
                    }

                    // The message goes only to the requesting clientId, over a reliable, ordered
                    // channel.
                    manager.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer, NetworkDelivery.ReliableSequenced);
                    Plugin.Log.LogInfo("NightmareFoxy : réglages de l'hôte envoyés au joueur " + clientId
                        + " (" + Names.Length + " valeurs : " + string.Join(", ", summary.ToArray()) + "…).");
                }
                finally
                {
                    // The writer uses Allocator.Temp native memory and must be disposed on every
                    // path, including the early return.
                    writer.Dispose();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("NightmareFoxy : envoi des réglages impossible (" + e.Message + ").");
            }
            return false;
        }

        // Postfixe de PlayerControllerB.ConnectClientToPlayerObject : un client
        // (pas l'hôte) se met à écouter les réglages de l'hôte.
        private static void ClientListen()
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // The host keeps its own config, so only a pure client registers the handler.
                if (manager == null || manager.IsHost || !manager.IsClient || manager.CustomMessagingManager == null) return;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, OnHostConfig);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("NightmareFoxy : écoute des réglages de l'hôte impossible (" + e.Message + ").");
            }
        }

        private static void OnHostConfig(ulong sender, FastBufferReader reader)
        {
            try
            {
                int version, count;
                // The reads mirror the writes in HostSend: version, count, then tag and value
                // pairs.
                reader.ReadValueSafe(out version);
                reader.ReadValueSafe(out count);
                // For example, a count of 12 from a different build fails here before any tag is
                // read.
                if (version != Format || count != Names.Length)
                {
                    Plugin.Log.LogWarning("NightmareFoxy : réglages de l'hôte dans un autre format (" + version + "/" + count + ") : config locale gardée.");
                    return;
                }

                // values[i] belongs to Names[i] because both sides iterate Names in the same
                // order.
                object[] values = new object[count];
                for (int i = 0; i < count; i++)
                {
                    byte tag;
                    reader.ReadValueSafe(out tag);
                    if (tag == 0)
                    {
                        float f; reader.ReadValueSafe(out f); values[i] = f;
                    }
                    else if (tag == 1)
                    {
                        int n; reader.ReadValueSafe(out n); values[i] = n;
                    }
                    else if (tag == 2)
                    {
                        bool b; reader.ReadValueSafe(out b); values[i] = b;
                    }
                    else
                    {
                        // An unknown tag stops the handler before anything has been bound or
                        // swapped.
                        Plugin.Log.LogWarning("NightmareFoxy : valeur illisible : config locale gardée.");
                        return;
                    }
                }

                // The Default instance supplies each entry's definition, default value and
                // description for binding.
                object defaultConfig = _default.GetValue(null, null);
                if (defaultConfig == null) return;

                // config de mémoire, créée UNE fois. Les clés (définitions,
                // valeurs par défaut, descriptions) sont lues sur la config
                // par défaut. SaveOnConfigSet reste coupé et aucun Save n'est
                // jamais appelé.
                if (_memory == null)
                {
                    // The GUID gives each session's ConfigFile a file name that no other file is
                    // likely to share.
                    string path = Path.Combine(Paths.CachePath, "PeldaRex-NightmareFoxy-hote-memoire-" + Guid.NewGuid().ToString("N") + ".cfg");
                    _memory = new ConfigFile(path, false) { SaveOnConfigSet = false };
                    // First throws if no overload matches; the catch below logs the error and the
                    // current Instance is kept.
                    _bindGeneric = typeof(ConfigFile).GetMethods().First(m => m.Name == "Bind" && m.IsGenericMethodDefinition
                        && m.GetParameters().Length == 3
                        && m.GetParameters()[0].ParameterType == typeof(ConfigDefinition)
                        && m.GetParameters()[2].ParameterType == typeof(ConfigDescription));
                }

                // nouvelle instance de Config dont chaque propriété est liée
                // dans la config de mémoire (Bind générique appelé par réflexion).
                object fresh = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(_config);
                // Lists each setting whose host value differs from the Default instance's value,
                // for the log only.
                List<string> diff = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    PropertyInfo p = Props[Names[i]];
                    ConfigEntryBase entry = (ConfigEntryBase)p.GetValue(defaultConfig, null);
                    // A mismatch at index i returns after entries 0..i-1 were bound into _memory
                    // but before Instance is touched, so the live config is unchanged.
                    if (entry.SettingType != values[i].GetType())
                    {
                        Plugin.Log.LogWarning("NightmareFoxy : « " + Names[i] + " » d'un autre type chez l'hôte : config locale gardée.");
                        return;
                    }
                    ConfigEntryBase bound = (ConfigEntryBase)_bindGeneric
                        .MakeGenericMethod(entry.SettingType)
                        .Invoke(_memory, new object[] { entry.Definition, entry.DefaultValue, entry.Description });
                    // BoxedValue is set on the memory-bound entry, not on the Default config's
                    // entry.
                    bound.BoxedValue = values[i];
                    // GetUninitializedObject ran no constructor, so only the properties set here
                    // hold values.
                    p.SetValue(fresh, bound, null);

                    if (!Equals(entry.BoxedValue, values[i]))
                    {
                        diff.Add(Names[i] + " " + entry.BoxedValue + "→" + values[i]);
                    }
                }

                // Instance is replaced only after all 13 entries are bound; Synced is set
                // afterwards.
                _instance.SetValue(null, fresh, null);
                _synced.SetValue(null, true, null);
                // aucun Save : on n'écrit jamais dans le fichier de l'hôte.

                Plugin.Log.LogInfo("NightmareFoxy : réglages de l'hôte reçus et appliqués (13 valeurs ; "
                    + (diff.Count > 0 ? "différences avec la config locale : " + string.Join(", ", diff.ToArray()) : "identiques à la config locale")
                    + "). Config locale sur disque inchangée ; remise à la déconnexion.");
            }
            catch (Exception e)
            {
                // An exception before the Instance swap leaves the previous Instance in place.
                Plugin.Log.LogWarning("NightmareFoxy : réglages de l'hôte pas appliqués (" + e.Message + ") : config locale gardée.");
            }
        }
    }
}
