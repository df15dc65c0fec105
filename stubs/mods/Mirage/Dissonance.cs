// Stand-in for the Mirage mod (not the mod itself): its hook on the game's voice chat
// (Dissonance). The voice chat object exists only once voice chat has started.
using UnityEngine;

namespace Mirage.Hook
{
    public static partial class Dissonance
    {
        public static Object getDissonance()
        {
            return GameObject.Find("DissonanceSetup");
        }
    }
}
