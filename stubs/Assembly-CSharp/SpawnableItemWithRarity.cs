// Stand-in for the game's SpawnableItemWithRarity (Assembly-CSharp): a scrap entry of a moon.
using System;

[Serializable]
public partial class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}
