// Stand-in for the Diversity Remastered mod (not the mod itself): its screen effects, added when
// GraphicsAPI has loaded its post-processing. Diversity subscribes at each game's start and
// unsubscribes once its effects are added: a session cut before that (during the join) leaves its
// subscription on GraphicsAPI's static OnLoad, and the next game adds a second one (the effects
// themselves are not modelled here).
using GraphicsAPI.CustomPostProcessing;

namespace DiversityRemastered
{
    public partial class DiversityManager
    {
        public static void SubscribeScreenEffects()
        {
            CustomPostProcessingManager.OnLoad += AddScreenEffects;
        }

        private static void AddScreenEffects()
        {
            CustomPostProcessingManager.OnLoad -= AddScreenEffects;
        }
    }
}
