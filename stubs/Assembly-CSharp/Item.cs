// Stand-in for the game's Item (Assembly-CSharp): the shared description of an item kind (name,
// prefab, value range, variants).
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int creditsWorth;
    // Scrap value range before RoundManager.scrapValueMultiplier; the upper bound is exclusive.
    public int minValue;
    public int maxValue;
    public bool itemSpawnsOnGround = true;
    public float verticalOffset;
    public bool saveItemVariable;
    public Sprite itemIcon;
    // Variants chosen by the scrap value sync; the game expects arrays (possibly empty), not null.
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    // Sound played by GrabbableObject.PocketItem; may be missing on mod items.
    public AudioClip pocketSFX;
}
