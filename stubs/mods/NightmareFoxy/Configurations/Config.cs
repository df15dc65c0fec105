// Stand-in for the NightmareFoxy mod (not the mod itself): its 13 lobby settings and the host's
// handler of a joining player's sync request. That handler serialises the config object to send
// it, but the settings are live BepInEx entries, which cannot be serialised: every request ends in
// "Could not serialize the host configuration" and the player keeps its own values.
using System;
using System.Runtime.Serialization;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;

namespace NightmareFoxyLC.Configurations
{
    /// <summary>
    /// Binds thirteen settings at construction and, on the host, answers a joining player's sync
    /// request by serialising Instance and sending it as a named message; a missing NetworkManager
    /// or a non-host returns at once. Serialize checks each public property's type for
    /// SerializableAttribute and throws on the first without it, which OnRequestSync catches and
    /// logs, so no message goes out; if every type passes, it returns an empty array.
    /// </summary>
    public class Config : SyncedInstance<Config>
    {
        public ConfigEntry<float> MAX_SPEED { get; private set; }
        public ConfigEntry<int> CHANCE_NEXT_PHASE { get; private set; }
        public ConfigEntry<float> SPEED_MULTIPLIER { get; private set; }
        public ConfigEntry<float> TIME_TO_SLOW_DOWN { get; private set; }
        public ConfigEntry<int> RARITY { get; private set; }
        public ConfigEntry<int> MIN_AMOUNT_HOWL { get; private set; }
        public ConfigEntry<int> MAX_AMOUNT_HOWL { get; private set; }
        public ConfigEntry<float> SPEED_FOXY_KILLS { get; private set; }
        public ConfigEntry<float> SPEED_FOXY_DAMAGES { get; private set; }
        public ConfigEntry<int> FOXY_DAMAGES { get; private set; }
        public ConfigEntry<float> HOWLING_STRENGHT { get; private set; }
        public ConfigEntry<float> FLASHLIGHT_SLOW_DOWN_MODIFIER { get; private set; }
        public ConfigEntry<bool> ACTIVATE_CONSTANT_LOOK { get; private set; }

        public Config(ConfigFile cfg)
        {
            MAX_SPEED = cfg.Bind("Foxy", "MaxSpeed", 8f, "Top speed of Foxy.");
            CHANCE_NEXT_PHASE = cfg.Bind("Foxy", "ChanceNextPhase", 30, "Chance (%) to go to the next phase.");
            SPEED_MULTIPLIER = cfg.Bind("Foxy", "SpeedMultiplier", 1.5f, "Speed gained per phase.");
            TIME_TO_SLOW_DOWN = cfg.Bind("Foxy", "TimeToSlowDown", 2f, "Seconds to slow down once seen.");
            RARITY = cfg.Bind("Spawn", "Rarity", 20, "Spawn weight.");
            MIN_AMOUNT_HOWL = cfg.Bind("Howl", "MinAmountHowl", 1, "Fewest howls before hunting.");
            MAX_AMOUNT_HOWL = cfg.Bind("Howl", "MaxAmountHowl", 3, "Most howls before hunting.");
            SPEED_FOXY_KILLS = cfg.Bind("Foxy", "SpeedFoxyKills", 10f, "Speed at which Foxy kills.");
            SPEED_FOXY_DAMAGES = cfg.Bind("Foxy", "SpeedFoxyDamages", 6f, "Speed at which Foxy hurts.");
            FOXY_DAMAGES = cfg.Bind("Foxy", "FoxyDamages", 25, "Damage of a hit.");
            HOWLING_STRENGHT = cfg.Bind("Howl", "HowlingStrength", 1f, "Volume of the howl.");
            FLASHLIGHT_SLOW_DOWN_MODIFIER = cfg.Bind("Foxy", "FlashlightSlowDownModifier", 0.5f, "Slow-down under a flashlight.");
            ACTIVATE_CONSTANT_LOOK = cfg.Bind("Foxy", "ActivateConstantLook", false, "Foxy keeps looking at its target.");
        }

        // Host side, for each joining player that asks for the host's settings.
        public static void OnRequestSync(ulong clientId, FastBufferReader _)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsHost) return;
            try
            {
                byte[] data = Serialize(Instance);
                var writer = new FastBufferWriter(data.Length + sizeof(int), Allocator.Temp);
                using (writer)
                {
                    writer.WriteValueSafe(data);
                    manager.CustomMessagingManager.SendNamedMessage("NightmareFoxy_OnReceiveConfigSync", clientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e)
            {
                NightmareFoxyPlugin.Log.LogError("Could not serialize the host configuration: " + e.Message);
            }
        }

        // The settings are ConfigEntry objects, not serialisable types.
        private static byte[] Serialize(Config config)
        {
            foreach (var property in typeof(Config).GetProperties())
            {
                if (!Attribute.IsDefined(property.PropertyType, typeof(SerializableAttribute)))
                {
                    throw new SerializationException("Type '" + property.PropertyType.FullName + "' is not marked as serializable.");
                }
            }
            return new byte[0];
        }
    }
}
