// Stand-in for the YPlay Boombox mod (not the mod itself): the boombox's player, listed by its
// object's instance id as soon as it wakes.
using System.Collections.Generic;
using YPlay.controller;

namespace YPlay
{
    public class BoomboxController : Controller
    {
        public static Dictionary<int, BoomboxController> BoomboxControllers = new Dictionary<int, BoomboxController>();

        private void Awake()
        {
            BoomboxControllers[gameObject.GetInstanceID()] = this;
        }
    }
}
