// Stand-in for the game's VehicleController (Assembly-CSharp): the Cruiser. The turbo maximum (5)
// is read right after turboBoosts in both methods, where mods add their own capacity.
using Unity.Netcode;
using UnityEngine;

public partial class VehicleController : NetworkBehaviour
{
    public int turboBoosts;
    // Share of the turbo gauge filled, 0 to 1.
    public float turboGauge;

    public void AddTurboBoost()
    {
        turboBoosts = Mathf.Min(turboBoosts + 1, 5);
    }

    public void ReactToDamage()
    {
        turboGauge = (float)turboBoosts / 5f;
    }
}
