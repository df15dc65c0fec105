// Stand-in for the Diversity Remastered mod (not the mod itself): the Bracken's anger check when
// the apparatus is taken. The host already sends the anger to everyone; this check runs on every
// player and asks the server again through the game's owner-only RPC, which fails with Netcode's
// "Only the owner can invoke a ServerRpc" on every player who does not own the Bracken.
namespace DiversityRemastered.Monsters
{
    public partial class BrakenRevamp
    {
        public float angerTime = 20f;

        public void CheckAnger()
        {
            FlowermanAI bracken = GetComponent<FlowermanAI>();
            if (bracken == null) return;
            bracken.EnterAngerModeServerRpc(angerTime);
        }
    }
}
