// Stand-in for the ScienceBirdTweaks mod (not the mod itself): the ship's floodlight controller.
using UnityEngine;

namespace ScienceBirdTweaks.Scripts
{
    public class ShipFloodlightController : MonoBehaviour
    {
    }
}
