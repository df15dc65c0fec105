using System;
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
        private static FieldInfo _groups; // MoreCompanyAudioCompatibility.voiceMixerGroups (static)
        private static int _logged;

        internal static bool Apply(Harmony h)
        {
            Type compat = TypeIndex.Find("LittleCompany.compatibility.MoreCompanyAudioCompatibility");
            MethodInfo update = compat != null ? AccessTools.Method(compat, "UpdateVoicePitch") : null;
            _groups = compat != null ? AccessTools.Field(compat, "voiceMixerGroups") : null;
            if (update == null || _groups == null)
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
                // Unity's == treats a destroyed group as null.
                int removed = ((List<AudioMixerGroup>)_groups.GetValue(null)).RemoveAll(g => g == null);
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
