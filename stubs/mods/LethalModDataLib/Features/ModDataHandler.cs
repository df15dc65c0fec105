// Stand-in for the LethalModDataLib mod (not the mod itself): the registered mod data, by key
// "<plugin GUID>.<type>.<field>", saved with the game.
using System.Collections.Generic;
using System.Reflection;

namespace LethalModDataLib.Features
{
    public static partial class ModDataHandler
    {
        public static Dictionary<string, FieldInfo> ModDataValues { get; } = new Dictionary<string, FieldInfo>();
    }
}
