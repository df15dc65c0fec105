// Stand-in for the LethalCCTV mod (not the mod itself): the surveillance bootstrap, the object the
// camera terminal's coroutines run on. It can be inactive when the terminal is first focused.
using UnityEngine;

namespace Y4NGZCompany.Bootstrap
{
    public partial class SurveillanceBootstrap : MonoBehaviour
    {
        public static SurveillanceBootstrap Instance;

        private void Awake()
        {
            Instance = this;
        }
    }
}
