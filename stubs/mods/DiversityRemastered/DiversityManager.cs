// Stand-in for the Diversity Remastered mod (not the mod itself): the mod's shared state. In the
// game's v81, the Bracken's light list stays empty from the second round of a game: nothing here
// ever fills it.
using System.Collections.Generic;
using UnityEngine;

namespace DiversityRemastered
{
    public partial class DiversityManager
    {
        public static List<Animator> brackenLights = new List<Animator>();
    }
}
