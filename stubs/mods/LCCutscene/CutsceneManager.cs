// Stand-in for the LCCutscene mod (not the mod itself): plays a cutscene. DoCutscene switches to
// the cutscene camera, fades the sound down (fadeVolume), locks the player's movement unless the
// cutscene allows it, waits for the cutscene's length, then puts everything back. While it plays,
// Update follows the cutscene's camera point: once that point is gone with the moon, Update throws
// on every frame and the view, the sound and the controls stay as they are until the wait ends.
using System;
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace LCCutscene
{
    public enum SceneType
    {
        Cutscene = 0,
        Fade = 1,
    }

    public partial class CutsceneManager : MonoBehaviour
    {
        public static CutsceneManager Instance { get; private set; }
        public static event EventHandler OnSceneEnd;

        public bool cutscenePlaying { get; private set; }
        public SceneType? sceneType;
        public Cutscene currentCutscene;
        public float currentSceneTime;
        public float timeSinceStart;
        public bool inTransition;
        public bool OutTransition;
        public float transitionTime;
        public Volume fadeVolume;

        public Camera CutsceneCamera { get; private set; }

        private void Awake()
        {
            Instance = this;
            CutsceneCamera = new GameObject("CutsceneCamera").AddComponent<Camera>();
            CutsceneCamera.transform.SetParent(transform);
            CutsceneCamera.enabled = false;
            fadeVolume = gameObject.AddComponent<Volume>();
            fadeVolume.weight = 0f;
        }

        public IEnumerator DoCutscene(Cutscene cutscene)
        {
            currentCutscene = cutscene;
            sceneType = SceneType.Cutscene;
            cutscenePlaying = true;
            timeSinceStart = 0f;
            CutsceneCamera.enabled = true;
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player != null && player.gameplayCamera != null) player.gameplayCamera.enabled = false;
            fadeVolume.weight = 1f;
            if (!cutscene.AllowPlayerMovement) SetMovement(false);
            yield return new WaitForSeconds(cutscene.Length);
            CutsceneCamera.enabled = false;
            if (player != null && player.gameplayCamera != null) player.gameplayCamera.enabled = true;
            fadeVolume.weight = 0f;
            SetMovement(true);
            cutscenePlaying = false;
            sceneType = null;
            OnSceneEnd?.Invoke(this, EventArgs.Empty);
        }

        private void Update()
        {
            if (!cutscenePlaying) return;
            timeSinceStart += Time.deltaTime;
            currentSceneTime += Time.deltaTime;
            Transform point = currentCutscene.CameraTransform;
            if (!point.gameObject.activeInHierarchy) return;
            CutsceneCamera.transform.position = point.position;
        }

        private static void SetMovement(bool on)
        {
            foreach (string name in new[] { "Move", "Jump", "Look" })
            {
                var action = IngamePlayerSettings.Instance.playerInput.actions.FindAction(name, false);
                if (action == null) continue;
                if (on) action.Enable(); else action.Disable();
            }
        }
    }
}
