// Stand-in for the LCCutscene mod (not the mod itself): one cutscene, seen from a camera point
// placed by whoever asks for it (often on the moon), for a given length.
using UnityEngine;

namespace LCCutscene
{
    public partial class Cutscene
    {
        public Cutscene(Transform cameraTransform, float length, bool allowPlayerMovement = false)
        {
            CameraTransform = cameraTransform;
            Length = length;
            AllowPlayerMovement = allowPlayerMovement;
        }

        public Transform CameraTransform { get; }
        public float Length { get; }
        public bool AllowPlayerMovement { get; }
    }
}
