// Stand-in for the LethalPerformance mod (not the mod itself): its plugin, which writes the saves
// it deferred (ES3SaverTask) once per frame.
using BepInEx;
using LethalPerformance.Utilities;

namespace LethalPerformance
{
    [BepInPlugin("LethalPerformance", "LethalPerformance", "0.6.0")]
    public partial class LethalPerformancePlugin : BaseUnityPlugin
    {
        private void LateUpdate()
        {
            ES3SaverTask.SaveScheduled();
        }
    }
}
