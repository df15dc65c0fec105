// Stand-in for the game's AudioReverbPresets (Assembly-CSharp): the reverb settings of the scene,
// searched by several game methods (ReverbZoneSpeedFix finds the type by name).
using UnityEngine;

public partial class AudioReverbPresets : MonoBehaviour
{
}
