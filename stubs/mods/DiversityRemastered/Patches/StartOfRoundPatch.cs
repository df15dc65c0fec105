// Stand-in for the Diversity Remastered mod (not the mod itself): its postfix on the game's
// StartOfRound.Start, where each game subscribes Diversity's screen effects to GraphicsAPI.
namespace DiversityRemastered.Patches
{
    public static partial class StartOfRoundPatch
    {
        public static void Start()
        {
            DiversityManager.SubscribeScreenEffects();
        }
    }
}
