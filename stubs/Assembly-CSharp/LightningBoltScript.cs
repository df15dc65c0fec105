// Stand-in for the game's LightningBoltScript (the ThunderAndLightning asset inside Assembly-CSharp):
// a bolt emitter. Start sets up the list of bolts it shows; OnDestroy hides them and has no check,
// so a bolt destroyed before its Start ever ran (created and destroyed in the same frame, at
// disconnect or quit) fails there on a null reference.
using System.Collections.Generic;
using UnityEngine;

public partial class LightningBoltScript : MonoBehaviour
{
    // The bolts shown by this emitter, created by Start.
    private List<GameObject> activeBolts;

    private void Start()
    {
        activeBolts = new List<GameObject>();
    }

    private void OnDestroy()
    {
        foreach (GameObject bolt in activeBolts) Object.Destroy(bolt);
        activeBolts.Clear();
    }
}
