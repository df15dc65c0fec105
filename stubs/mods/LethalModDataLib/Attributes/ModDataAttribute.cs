// Stand-in for the LethalModDataLib mod (not the mod itself): marks a static field a mod wants
// saved with the game.
using System;

namespace LethalModDataLib.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ModDataAttribute : Attribute
    {
    }
}
