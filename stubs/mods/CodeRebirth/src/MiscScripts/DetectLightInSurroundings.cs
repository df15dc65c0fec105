// Stand-in for the CodeRebirth mod (not the mod itself): light detection around an object. Its
// coroutine runs on the round (StartOfRound), not on the object, so it keeps running after the
// object is destroyed (takeoff) and then throws at every step.
using System.Collections;
using UnityEngine;

namespace CodeRebirth.src.MiscScripts
{
    public partial class DetectLightInSurroundings : MonoBehaviour
    {
        public float lightValue;

        private void Start()
        {
            StartOfRound.Instance.StartCoroutine(UpdateLightValue());
        }

        private IEnumerator UpdateLightValue()
        {
            while (true)
            {
                Vector3 player = GameNetworkManager.Instance.localPlayerController.transform.position;
                lightValue = 1f / (1f + Vector3.Distance(transform.position, player));
                yield return new WaitForSeconds(0.5f);
            }
        }
    }
}
