using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine.Audio;

namespace PeldaRex
{
    // LittleCompany : sa compatibilité audio MoreCompany garde dans une liste les groupes audio des
    // voix trouvés au départ. Ces groupes sont détruits avec leur bundle (après un aller-retour sur
    // une lune) ; à l'arrivée d'un joueur, la mise à jour de la hauteur des voix lisait un groupe
    // détruit et échouait à chaque appel. Les groupes détruits sont retirés de sa liste avant chaque
    // mise à jour.
    internal static class LittleCompanyAudioFix
    {
        private static readonly List<FieldInfo> Collections = new List<FieldInfo>();
        private static int _logged;

        internal static bool Apply(Harmony h)
        {
            Type compat = TypeIndex.Find("LittleCompany.compatibility.MoreCompanyAudioCompatibility");
            MethodInfo update = compat != null ? AccessTools.Method(compat, "UpdateVoicePitch") : null;
            if (update == null)
            {
                return false;
            }
            // Every static list or dictionary of mixer groups, whatever its name.
            Collections.Clear();
            foreach (FieldInfo f in AccessTools.GetDeclaredFields(compat))
            {
                if (!f.IsStatic || !f.FieldType.IsGenericType) continue;
                Type[] args = f.FieldType.GetGenericArguments();
                // A list of groups, or a dictionary whose values are groups.
                bool list = typeof(IList).IsAssignableFrom(f.FieldType) && args.Length == 1 && args[0] == typeof(AudioMixerGroup);
                bool dict = typeof(IDictionary).IsAssignableFrom(f.FieldType) && args.Length == 2 && args[1] == typeof(AudioMixerGroup);
                if (list || dict) Collections.Add(f);
            }
            if (Collections.Count == 0)
            {
                return false;
            }
            h.Patch(update, prefix: new HarmonyMethod(typeof(LittleCompanyAudioFix), nameof(DropDestroyedGroups)));
            return true;
        }

        private static void DropDestroyedGroups()
        {
            try
            {
                int removed = 0;
                foreach (FieldInfo f in Collections)
                {
                    object value = f.GetValue(null);
                    if (value is IList list && !list.IsFixedSize)
                    {
                        // Backwards, so RemoveAt never shifts an entry not yet checked.
                        for (int i = list.Count - 1; i >= 0; i--)
                        {
                            if ((list[i] as AudioMixerGroup) == null)
                            {
                                list.RemoveAt(i);
                                removed++;
                            }
                        }
                    }
                    else if (value is IDictionary dict)
                    {
                        // Keys are collected first: a dictionary cannot change while enumerated.
                        var dead = new List<object>();
                        foreach (DictionaryEntry e in dict)
                        {
                            if ((e.Value as AudioMixerGroup) == null) dead.Add(e.Key);
                        }
                        foreach (object k in dead)
                        {
                            dict.Remove(k);
                            removed++;
                        }
                    }
                }
                if (removed > 0 && ++_logged <= 3)
                {
                    Plugin.Log.LogInfo("LittleCompany : " + removed + " groupe(s) audio détruit(s) avec leur bundle retiré(s) de sa liste (voix des joueurs sans erreur en boucle)" + (_logged == 3 ? " ; message affiché 3 fois au plus." : "."));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LittleCompany (groupes audio) : " + e.Message);
            }
        }
    }
}
