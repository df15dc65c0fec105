// Stand-in for the BetterSprayPaint mod (not the mod itself): a player's paint settings. On the
// host, a size above the session's maximum is brought down half a unit per call, each step a new
// call of the ServerRpc: with the maximum still 0 (settings not filled), every size recurses all the
// way down (StackOverflow for big sizes).
using Unity.Netcode;

namespace BetterSprayPaint.Ngo
{
    public partial class PlayerNetExt : NetworkBehaviour
    {
        public float paintSize = 1f;

        [ServerRpc(RequireOwnership = false)]
        public void SetPaintSizeServerRpc(float size)
        {
            if (size > SessionData.MaxSize)
            {
                SetPaintSizeServerRpc(size - 0.5f);
                return;
            }
            paintSize = size;
        }
    }
}
