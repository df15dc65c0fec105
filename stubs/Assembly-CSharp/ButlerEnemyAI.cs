// Stand-in for the game's ButlerEnemyAI (Assembly-CSharp): the Butler, the players it has seen,
// its search around its target and its sweeping.
using UnityEngine;

public partial class ButlerEnemyAI : EnemyAI
{
    public bool[] seenPlayers = new bool[4];
    public AISearchRoutine hoverAroundTargetPlayer = new AISearchRoutine();
    public AudioSource sweepingAudio;

    // Forgets the players who are no longer alive (not those who went to the other side of the
    // entrance).
    public void ForgetSeenPlayers()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
            return;
        for (int i = 0; i < seenPlayers.Length && i < round.allPlayerScripts.Length; i++)
        {
            var player = round.allPlayerScripts[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                seenPlayers[i] = false;
        }
    }

    // The sweeping source is started even when it has no clip.
    public void SetSweepingAnimClientRpc(bool sweeping)
    {
        if (sweeping)
            sweepingAudio.Play();
        else
            sweepingAudio.Stop();
    }
}
