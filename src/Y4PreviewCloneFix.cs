using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Y4NGZUpgrades : l'aperçu d'une amélioration copie le joueur puis lui enlève
    /// ses composants, mais Unity refuse d'enlever un composant dont un autre a besoin
    /// (RequireComponent). Avant cela, on enlève ici, en quatre passes au plus, les
    /// composants qui exigent un autre composant présent sans être eux-mêmes exigés,
    /// en gardant ceux qui servent au rendu.
    /// </summary>
    static class Y4PreviewCloneFix
    {
        internal static bool Apply(Harmony h)
        {
            System.Type menu = TypeIndex.Find("Y4NGZUpgrades.Gui.PurchaseMenu");
            var m = menu == null ? null : AccessTools.Method(menu, "StripCloneToRenderComponents", new System.Type[] { typeof(GameObject) });
            if (m == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(Y4PreviewCloneFix), "RemoveDependentsFirst"));
            return true;
        }

        static bool Kept(System.Type t)
        {
            // Kept types are never removed. A requirement on one of them does not count as a
            // dependency.
            return typeof(Transform).IsAssignableFrom(t) || typeof(SkinnedMeshRenderer).IsAssignableFrom(t)
                || typeof(MeshRenderer).IsAssignableFrom(t) || typeof(MeshFilter).IsAssignableFrom(t);
        }

        static System.Collections.Generic.IEnumerable<System.Type> Required(System.Type t)
        {
            foreach (var a in System.Attribute.GetCustomAttributes(t, typeof(RequireComponent)))
            {
                var r = (RequireComponent)a;
                // One RequireComponent names up to three types, and a type may carry several of
                // these attributes.
                if (r.m_Type0 != null) yield return r.m_Type0;
                if (r.m_Type1 != null) yield return r.m_Type1;
                if (r.m_Type2 != null) yield return r.m_Type2;
            }
        }

        // Un composant qui exige un autre composant présent (hors ceux que l'aperçu
        // garde)
        static bool NeedsAnother(Component c)
        {
            foreach (var req in Required(c.GetType()))
                if (!Kept(req) && c.GetComponent(req) != null) return true;
            return false;
        }

        // Un composant qu'un autre composant du même objet exige
        static bool NeededByAnother(Component c)
        {
            foreach (var other in c.GetComponents<Component>())
            {
                if (other == null || other == c) continue;
                foreach (var req in Required(other.GetType()))
                    if (req.IsAssignableFrom(c.GetType())) return true;
            }
            return false;
        }

        static void RemoveDependentsFirst(GameObject __0)
        {
            // The prefix returns void, so the original stripping always runs afterwards.
            if (__0 == null) return;
            try
            {
                // Each pass removes the current ends of dependency chains. A chain more than four
                // deep is only partly removed. The loop stops as soon as a pass removes nothing.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool removed = false;
                    // The list is taken before removals. Components destroyed earlier in the pass
                    // compare equal to null and are skipped.
                    foreach (var c in __0.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || Kept(c.GetType()) || !NeedsAnother(c) || NeededByAnother(c)) continue;
                        // DestroyImmediate makes the removal visible to the checks that follow.
                        // Destroy would only take effect at the end of the frame.
                        Object.DestroyImmediate(c);
                        removed = true;
                    }
                    if (!removed) break;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Aperçu du menu de Y4NGZUpgrades : copie du joueur pas entièrement préparée (" + e.Message + ").");
            }
        }
    }
}
