// Stand-in for the game's TimeOfDay (Assembly-CSharp): the day's clock and the sun lights.
using Unity.Netcode;
using UnityEngine;

public partial class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public Light sunDirect;
    public Light sunIndirect;

    private void Awake()
    {
        Instance = this;
    }
}
