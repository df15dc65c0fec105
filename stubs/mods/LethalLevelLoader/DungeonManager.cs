// Stand-in for the LethalLevelLoader mod (not the mod itself): its interiors (ExtendedDungeonFlow),
// each with the weight it asks for on each moon, and the list of interiors that may come on a moon
// with their weights, read when the moon's interior is drawn. Fault included: the weights are
// taken as the interiors' mods ask, so a themed interior comes on every moon and one interior can
// take most of a moon's draws.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLevelLoader
{
    public enum ContentType
    {
        Vanilla,
        Custom,
        Any
    }

    public partial class ExtendedLevel
    {
        public ContentType ContentType { get; set; } = ContentType.Custom;
    }

    public partial class ExtendedDungeonFlow : ScriptableObject
    {
        public string DungeonName { get; set; }
        public ContentType ContentType { get; set; } = ContentType.Custom;
        // Weight asked for on each moon, by numberless planet name.
        public Dictionary<string, int> rarityByPlanet = new Dictionary<string, int>();
    }

    public partial class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;

        public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow flow, int rarity)
        {
            extendedDungeonFlow = flow;
            this.rarity = rarity;
        }
    }

    public static partial class PatchedContent
    {
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; internal set; } = new List<ExtendedDungeonFlow>();
    }

    public static partial class DungeonManager
    {
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
        {
            var valid = new List<ExtendedDungeonFlowWithRarity>();
            foreach (ExtendedDungeonFlow flow in PatchedContent.ExtendedDungeonFlows)
            {
                if (flow != null && flow.rarityByPlanet.TryGetValue(extendedLevel.NumberlessPlanetName, out int rarity) && rarity > 0)
                    valid.Add(new ExtendedDungeonFlowWithRarity(flow, rarity));
            }
            return valid;
        }
    }
}
