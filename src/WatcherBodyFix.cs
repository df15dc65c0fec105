using System;
using System.Collections;
using HarmonyLib;
using GameNetcodeStuff;

namespace PeldaRex;

internal static class WatcherBodyFix
{
    internal static bool Apply(Harmony h)
    {
        Type t = TypeIndex.Find("DiversityRemastered.Monsters.WatcherAI");
        var m = t != null ? AccessTools.Method(t, "WaitForBody", new[] { typeof(PlayerControllerB) }) : null;
        // Only a WaitForBody that returns IEnumerator is wrapped.
        if (m == null || m.ReturnType != typeof(IEnumerator)) return false;
        h.Patch(m, postfix: new HarmonyMethod(typeof(WatcherBodyFix), nameof(Postfix)));
        return true;
    }

    /// <summary>La coroutine WaitForBody est enveloppée : on attend que le corps du joueur existe, puis au plus 5 s qu'il ait sa partie attrapable ; sans elle, le Watcher ne le porte pas et la coroutine d'origine n'est pas lancée, sinon elle suit telle quelle.</summary>
    static void Postfix(PlayerControllerB player, ref IEnumerator __result)
    {
        // The original enumerator is not advanced here. It runs only once the wait below is over.
        if (__result != null && player != null) __result = Attendre(player, __result);
    }

    static IEnumerator Attendre(PlayerControllerB player, IEnumerator suite)
    {
        while (player != null && player.deadBody == null) yield return null;
        // Real time since startup, so time scale does not stretch the 5 s.
        float fin = UnityEngine.Time.realtimeSinceStartup + 5f;
        while (player != null && player.deadBody != null && player.deadBody.grabBodyObject == null && UnityEngine.Time.realtimeSinceStartup < fin) yield return null;
        if (player != null && player.deadBody != null && player.deadBody.grabBodyObject == null) { Plugin.Log.LogInfo($"Watcher (Diversity) : corps de {player.playerUsername} sans partie attrapable après 5 s : le Watcher ne le porte pas."); yield break; }
        // The original is stepped by hand because C# forbids yield inside a try with a catch. An
        // exception from it is logged and ends the coroutine.
        while (true)
        {
            bool avance;
            try { avance = suite.MoveNext(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Watcher (Diversity) : {e.GetType().Name} {e.Message}"); yield break; }
            if (!avance) yield break;
            yield return suite.Current;
        }
    }
}
