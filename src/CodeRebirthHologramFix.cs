using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // CodeRebirth prépare une copie d'hologramme d'un objet (HologramCopy.SetUpHologram) en
    // retirant des composants d'un clone. Ce préfixe remplace la méthode : il clone l'objet,
    // le range dans HologramObject, retire tous les composants sauf ceux qui affichent le
    // maillage, dans un ordre qui respecte les RequireComponent, puis désactive le clone.
    internal static class CodeRebirthHologramFix
    {
        private static PropertyInfo _hologramObject;
        private static Type _proBuilderMesh;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("CodeRebirth.src.Content.DevTools.HologramCopy");
            MethodInfo m = t == null ? null : AccessTools.Method(t, "SetUpHologram", new Type[] { typeof(GameObject) });
            _hologramObject = t == null ? null : AccessTools.Property(t, "HologramObject");
            if (m == null || _hologramObject == null
                || _hologramObject.PropertyType != typeof(GameObject)
                || _hologramObject.GetSetMethod(true) == null)
                return false;
            _proBuilderMesh = TypeIndex.Find("UnityEngine.ProBuilder.ProBuilderMesh");
            h.Patch(m, prefix: new HarmonyMethod(typeof(CodeRebirthHologramFix), nameof(Prefix)));
            return true;
        }

        // composants gardés sur le clone : Transform, MeshFilter, Renderer et ProBuilderMesh
        private static bool Keep(Component c)
        {
            // Renderer covers every renderer subclass. ProBuilderMesh is kept only if its type was
            // found.
            return c is Transform || c is MeshFilter || c is Renderer
                || (_proBuilderMesh != null && _proBuilderMesh.IsInstanceOfType(c));
        }

        // remplace l'original : crée le clone, fixe HologramObject, retire les composants
        // superflus, désactive le clone
        private static bool Prefix(object __instance, GameObject __0)
        {
            // A null source object lets the original method run.
            if (__0 == null)
                return true;
            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(__0, Vector3.zero, Quaternion.identity);
            }
            catch
            {
                return true; // clone impossible : la méthode d'origine s'exécute
            }
            try
            {
                // HologramObject is set before stripping, so it stays set even if a later step
                // throws. The catch still deactivates the clone and returns false, so the original
                // never creates a second clone.
                _hologramObject.SetValue(__instance, clone, null);
                clone.name = clone.name + " - HologramCopy";
                List<Component> aRetirer = new List<Component>();
                // GetComponentsInChildren skips inactive children by default, so their components
                // are left in place.
                foreach (Component c in clone.GetComponentsInChildren<Component>())
                {
                    if (c == null || Keep(c))
                        continue;
                    aRetirer.Add(c);
                }
                RemoveInOrder(aRetirer);
                clone.SetActive(false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CodeRebirth : hologramme de « " + __0.name + " » préparé partiellement ("
                    + e.Message + ").");
                try { clone.SetActive(false); } catch { }
            }
            return false;
        }

        // retire d'abord, en boucle, les composants dont aucun autre ne dépend ; ceux qui
        // restent sont détruits ensuite avec Destroy
        private static void RemoveInOrder(List<Component> list)
        {
            bool progression = true;
            while (list.Count > 0 && progression)
            {
                // Each pass removes the components that nothing else requires, and the loop stops
                // once a pass removes nothing. For example, if A requires B, A goes in the first
                // pass and B in the next.
                progression = false;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Component c = list[i];
                    if (c == null)
                    {
                        // A component that has already been destroyed is dropped, and this counts
                        // as progress.
                        list.RemoveAt(i);
                        progression = true;
                        continue;
                    }
                    if (IsRequiredByOther(c))
                        continue;
                    UnityEngine.Object.DestroyImmediate(c);
                    list.RemoveAt(i);
                    progression = true;
                }
            }
            // Components still required by another, including by a kept one, are only destroyed
            // with Destroy, which takes effect later.
            foreach (Component c in list)
                if (c != null)
                    UnityEngine.Object.Destroy(c);
        }

        private static bool IsRequiredByOther(Component target)
        {
            Type tt = target.GetType();
            Component[] tous = target.GetComponents<Component>();
            // Only components on the same GameObject are checked. All three RequireComponent slots
            // are compared, and a subclass of a required type counts as required.
            foreach (Component x in tous)
            {
                if (x == null || x == target)
                    continue;
                foreach (object a in x.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    RequireComponent r = (RequireComponent)a;
                    if ((r.m_Type0 != null && r.m_Type0.IsAssignableFrom(tt))
                        || (r.m_Type1 != null && r.m_Type1.IsAssignableFrom(tt))
                        || (r.m_Type2 != null && r.m_Type2.IsAssignableFrom(tt)))
                        return true;
                }
            }
            return false;
        }
    }
}
