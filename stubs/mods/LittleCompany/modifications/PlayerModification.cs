// Stand-in for the LittleCompany mod (not the mod itself): a shrunk or grown player's voice. The mod
// sets that player's pitch on the game's diagetic mixer ("PlayerPitch<slot>"); the game's own value
// (SoundManager.playerVoicePitches) stays as it was.
namespace LittleCompany.modifications
{
    public static class PlayerModification
    {
        public static void SetVoicePitch(int playerId, float pitch)
        {
            SoundManager.Instance.diageticMixer.SetFloat("PlayerPitch" + playerId, pitch);
        }
    }
}
