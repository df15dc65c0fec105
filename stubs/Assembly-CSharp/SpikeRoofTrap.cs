// Stand-in for the game's SpikeRoofTrap (Assembly-CSharp): the spike trap, which checks at start
// whether it is near an entrance.
using Unity.Netcode;
using UnityEngine;

public partial class SpikeRoofTrap : NetworkBehaviour
{
    public bool nearEntrance;

    public void Start()
    {
        GetNearEntrance();
    }

    // Reads each outside door's exitScript without checking it was linked yet.
    public void GetNearEntrance()
    {
        nearEntrance = false;
        foreach (EntranceTeleport entranceScript in FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
        {
            if (!entranceScript.isEntranceToBuilding)
                continue;
            if (Vector3.Distance(entranceScript.exitScript.transform.position, transform.position) < 7f)
            {
                nearEntrance = true;
                return;
            }
        }
    }
}
