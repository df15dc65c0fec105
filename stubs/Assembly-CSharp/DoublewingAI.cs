// Stand-in for the game's DoublewingAI (Assembly-CSharp): the Doublewing bird, which alerts the
// server when it hears a noise.
using UnityEngine;

public partial class DoublewingAI : EnemyAI
{
    public bool alertedByNoise;

    // Sends the alert without checking that the bird is still spawned.
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (isEnemyDead)
            return;
        AlertHerdServerRpc(noisePosition);
    }

    public void AlertHerdServerRpc(Vector3 noisePosition)
    {
        // Netcode refuses an RPC from an object that is not spawned.
        if (!IsSpawned)
        {
            Debug.LogError("[Netcode] " + name + " sent RPC while not spawned (AlertHerdServerRpc).");
            return;
        }
        alertedByNoise = true;
    }
}
