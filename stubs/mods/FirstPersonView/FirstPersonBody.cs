// Stand-in for the First-Person View mod (not the mod itself): the local player's visible body. Each
// check counts how long its renderer has been off, whoever turned it off, and warns after 5 s as if
// another mod had broken it.
using BepInEx;
using UnityEngine;

namespace FirstPersonView
{
    [BepInPlugin("FirstPersonView", "First-Person View", "1.0.0")]
    public partial class FirstPersonViewPlugin : BaseUnityPlugin
    {
    }

    public partial class FirstPersonBody : MonoBehaviour
    {
        public static float bodyDisabledSince;

        public bool bodyRendererEnabled = true;

        public void WarnIfBodyRendererDisabled()
        {
            if (bodyRendererEnabled)
            {
                bodyDisabledSince = 0f;
                return;
            }
            bodyDisabledSince += Time.deltaTime;
            if (bodyDisabledSince >= 5f)
                Debug.LogWarning("Your body renderer was disabled by another mod (Body visibility)");
        }
    }
}
