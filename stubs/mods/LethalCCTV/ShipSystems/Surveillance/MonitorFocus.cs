// Stand-in for the LethalCCTV mod (not the mod itself): the camera terminal's focus (the console
// view). At the first focus it starts loading the focus sounds as a coroutine of the surveillance
// bootstrap; when the bootstrap is inactive Unity refuses the coroutine ("Coroutine couldn't be
// started"), the load is marked started all the same, and the sounds never load.
using System.Collections;
using UnityEngine;
using Y4NGZCompany.Bootstrap;

namespace Y4NGZCompany.ShipSystems.Surveillance
{
    public static partial class MonitorFocus
    {
        private static bool _providedFocusAudioLoadStarted;

        public static AudioClip ProvidedFocusAudio;

        public static bool IsFocused { get; private set; }

        // The local player sits at the console and takes its view.
        public static void EnterFocus()
        {
            IsFocused = true;
            EnsureProvidedFocusAudioLoading();
        }

        public static void ExitFocus()
        {
            IsFocused = false;
        }

        public static void EnsureProvidedFocusAudioLoading()
        {
            if (_providedFocusAudioLoadStarted || SurveillanceBootstrap.Instance == null) return;
            _providedFocusAudioLoadStarted = true;
            SurveillanceBootstrap.Instance.StartCoroutine(LoadProvidedFocusAudio());
        }

        private static IEnumerator LoadProvidedFocusAudio()
        {
            yield return null;
            ProvidedFocusAudio = AudioClip.Create("FocusBeep", 4410, 1, 44100, false);
        }
    }
}
