// Stand-in for the BetterSprayPaint mod (not the mod itself): the session's settings, a network
// object the host spawns and fills.
using Unity.Netcode;

namespace BetterSprayPaint.Ngo
{
    public partial class SessionData : NetworkBehaviour
    {
        public static SessionData Instance;
        public NetworkVariable<float> maxSize = new NetworkVariable<float>(0f);

        public static float MaxSize => Instance != null ? Instance.maxSize.Value : 0f;

        private void Awake()
        {
            Instance = this;
        }
    }
}
