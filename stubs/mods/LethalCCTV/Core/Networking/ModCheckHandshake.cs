// Stand-in for the LethalCCTV mod (not the mod itself): Y4NGZ Core's mod check on joining. The
// joining client waits for the host's module list; past 20 s it shows a red "MOD MISMATCH" alert,
// although the mods match, when the joining game is slow to load.
using System.Collections;
using UnityEngine;

namespace Y4NGZCompany.Core.Networking
{
    public class ModCheckHandshake : MonoBehaviour
    {
        private bool _manifestReceived;
        public bool mismatchShown;

        // On joining a host's game.
        public void BeginCheck()
        {
            StartCoroutine(WaitForHostManifest());
        }

        // The host's module list has arrived.
        public void ReceiveHostManifest(string[] modules)
        {
            _manifestReceived = true;
        }

        private IEnumerator WaitForHostManifest()
        {
            float start = Time.realtimeSinceStartup;
            while (!_manifestReceived)
            {
                if (Time.realtimeSinceStartup - start > 20f)
                {
                    ShowMismatch();
                    yield break;
                }
                yield return null;
            }
        }

        private void ShowMismatch()
        {
            mismatchShown = true;
            LethalCctvPlugin.Log.LogError("MOD MISMATCH : la liste des modules de l'hôte n'est pas arrivée.");
        }
    }
}
