// Stand-in for the YPlay Boombox mod (not the mod itself): the cruiser radio's player, listed by
// its object's instance id as soon as it wakes.
using System.Collections.Generic;
using YPlay.controller;

namespace YPlay.cruiser
{
    public class CruiserController : Controller
    {
        public static Dictionary<int, CruiserController> CruiserControllers = new Dictionary<int, CruiserController>();

        private void Awake()
        {
            CruiserControllers[gameObject.GetInstanceID()] = this;
        }
    }
}
