// Stand-in for the EnemySoundFixes mod (not the mod itself): the tulip snake's chuckle is drawn
// among the first five clips of its audio bank, the fifth (index 4) being a wing flap; its
// transpiler lowers that bound to 4. It expects the bound right after the audio bank
// (PlayRandomClip(source, clips, maxIndex)): with the volume argument between the two, as the game
// passes it, it changes nothing and the wing flap is still played.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EnemySoundFixes.Patches.Enemies
{
    public static class TulipSnakePatches
    {
        public static IEnumerable<CodeInstruction> FlowerSnakeEnemy_Trans_MakeChuckleClientRpc(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo audioClips = AccessTools.Field(typeof(EnemyType), nameof(EnemyType.audioClips));
            var codes = new List<CodeInstruction>(instructions);
            for (int i = 1; i < codes.Count; i++)
            {
                if (codes[i].opcode == OpCodes.Ldc_I4_5 && codes[i - 1].opcode == OpCodes.Ldfld && Equals(codes[i - 1].operand, audioClips))
                {
                    codes[i].opcode = OpCodes.Ldc_I4_4;
                    return codes;
                }
            }
            return codes;
        }
    }
}
