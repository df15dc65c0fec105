// Stand-in for DunGen's DoorwaySocket: the kind of a doorway (two doorways connect when their
// sockets match).
using UnityEngine;

namespace DunGen
{
    public partial class DoorwaySocket : ScriptableObject
    {
    }
}
