// Stand-in for the DawnLib mod (not the mod itself): a player's nameplate on DawnLib's travel screen,
// showing the player's name, then the Steam avatar requested by Steam id. Fault included: without
// Steam (LAN game) or for a player not identified yet (Steam id 0) the request fails, and its error
// stays hidden in the request's task, on every trip.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Dawn.Internal
{
    public partial class TravelNameplate : MonoBehaviour
    {
        public string playerName;
        // The avatar request; null while none was made.
        public Task<Texture2D> avatarRequest;

        public void SetPlayer(string name, ulong steamId)
        {
            playerName = name;
            RequestAvatar(steamId);
        }

        public void RequestAvatar(ulong steamId)
        {
            GameNetworkManager game = GameNetworkManager.Instance;
            if (steamId == 0 || (game != null && game.disableSteam))
                avatarRequest = Task.FromException<Texture2D>(new InvalidOperationException("Steam avatar request failed: no Steam client or invalid Steam id " + steamId + "."));
            else
                // Steam answers; the stand-in has no picture to give.
                avatarRequest = Task.FromResult<Texture2D>(null);
        }
    }
}
