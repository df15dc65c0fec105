// Stand-in for the game's GrabbableObject (Assembly-CSharp): the base of every item (scrap, tools,
// mod items), with the state the fixes read and the virtual steps mod items override.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool isBeingUsed;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;
    public bool hasHitGround;
    public float fallTime;
    public Battery insertedBattery;
    // Set by RoundManager.SpawnScrapInLevel from the spot's RandomScrapSpawn.spawnWithParent:
    // Start stores the item under it (a shelf, a piece of furniture).
    public Transform spawnParent;

    public virtual void Start()
    {
        if (spawnParent != null) transform.SetParent(spawnParent, true);
    }

    public virtual void Update()
    {
    }

    public virtual void LateUpdate()
    {
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
    }

    // Picked up by a player (holding state is set by the player); mod items add to it.
    public virtual void GrabItem()
    {
    }

    // Put in a pocket: plays the item's pocket sound, which may be missing on mod items.
    public virtual void PocketItem()
    {
        isPocketed = true;
        AudioSource source = GetComponent<AudioSource>();
        if (source != null) source.PlayOneShot(itemProperties.pocketSFX, 1f);
    }

    // Dropped by its holder; playerHeldBy is left to the caller.
    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
    }

    // Value saved with the item when itemProperties.saveItemVariable is set.
    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
    }

    // Sets the value and writes it on the item's scan node, which the item is expected to have.
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        node.scrapValue = setValueTo;
        node.subText = "Value: $" + setValueTo;
    }
}
