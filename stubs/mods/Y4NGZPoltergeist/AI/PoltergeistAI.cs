// Stand-in for the Y4NGZ Poltergeist mod (not the mod itself): the enemy and its wall noises, clips
// it leaves unloaded until the first one plays (so that first noise comes late).
using BepInEx;
using UnityEngine;

namespace Y4NGZPoltergeist
{
    [BepInPlugin("Y4NGZ.Poltergeist", "Y4NGZ Poltergeist", "1.0.0")]
    public partial class PoltergeistPlugin : BaseUnityPlugin
    {
    }
}

namespace Y4NGZPoltergeist.AI
{
    public partial class PoltergeistAI : EnemyAI
    {
        public AudioClip[] wallNoises = new AudioClip[0];
    }
}
