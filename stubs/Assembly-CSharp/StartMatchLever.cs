// Stand-in for the game's StartMatchLever (Assembly-CSharp): the ship's landing lever.
using Unity.Netcode;

public partial class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;

    // Every player: the landing did not start, the lever goes back up.
    public void CancelStartGameClientRpc()
    {
        leverHasBeenPulled = false;
    }
}
