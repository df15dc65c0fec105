/*
 * Resolves type names across the loaded assemblies for patch targets, and counts lookups, time
 * spent and indexed assemblies and types. Find first checks the full-name cache, then asks each
 * loaded non-dynamic assembly directly. If that fails it refreshes the index, tries Type.GetType
 * for assembly-qualified names, and finally falls back to a short-name table. Refresh only adds
 * types from assemblies it has not seen before, skips generated ones, and keeps the first type
 * registered under each full or short name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace PeldaRex
{
    // Index nom -> type (plein+court) des assemblies chargées, la résolution des cibles des correctifs.
    internal static class TypeIndex
    {
        /// <summary>
        /// Holds every indexed full name, plus each name Find resolved directly, keyed as it was
        /// requested.
        /// </summary>
        private static readonly Dictionary<string, Type> ByFullName = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by Type.Name; when names collide, the first type indexed keeps the entry.
        /// </summary>
        private static readonly Dictionary<string, Type> ByShortName = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Assemblies already handled by Refresh, generated ones included.
        /// </summary>
        private static readonly HashSet<Assembly> Seen = new HashSet<Assembly>();

        /// <summary>
        /// Assembly count at the last refresh; Refresh does nothing while the count stays the same.
        /// </summary>
        private static int _assemblyCount;

        /// <summary>
        /// Total Stopwatch ticks spent inside Find, converted to seconds by Seconds.
        /// </summary>
        internal static long ElapsedTicks;

        internal static int Lookups;

        internal static int Assemblies;
        internal static int Types;

        internal static double Seconds => ElapsedTicks / (double)Stopwatch.Frequency;

        internal static Type Find(string name)
        {
            // Null or empty names return null without being counted or timed.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            long t0 = Stopwatch.GetTimestamp();
            try
            {
                Lookups++;
                if (ByFullName.TryGetValue(name, out Type cached))
                {
                    return cached;
                }

                // A dot or a plus (nested type) marks the name as full rather than short.
                bool fullName = name.IndexOf('.') >= 0 || name.IndexOf('+') >= 0;

                // Essai direct par Assembly.GetType sur les assemblies chargées, hors dynamiques.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a == null || a.IsDynamic)
                    {
                        continue;
                    }

                    Type t;
                    try
                    {
                        t = a.GetType(name, false);
                    }
                    catch (Exception)
                    {
                        t = null;
                    }

                    if (t != null)
                    {
                        // Cached under the exact requested string, so repeating the same lookup
                        // hits the dictionary.
                        ByFullName[name] = t;
                        return t;
                    }
                }

                // Nom complet sans assembly introuvable directement : l'index n'y changerait rien.
                if (fullName && name.IndexOf(',') < 0)
                {
                    // Full names with no assembly part stop here; names containing a comma, and
                    // short names, go on.
                    return null;
                }

                // L'index n'est relu que si de nouvelles assemblies sont chargées.
                if (Refresh() && ByFullName.TryGetValue(name, out cached))
                {
                    return cached;
                }

                // Nom qualifié par l'assembly : Type.GetType le résout directement.
                if (name.IndexOf(',') >= 0)
                {
                    Type textuel = Type.GetType(name, false);
                    if (textuel != null)
                    {
                        return textuel;
                    }
                }

                // Short-name fallback: a name such as TurboTank returns the first indexed type
                // with that Name, whatever its namespace.
                return ByShortName.TryGetValue(name, out cached) ? cached : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Index des types : recherche de « {name} » impossible ({e.Message}).");
                return null;
            }
            finally
            {
                // Runs on every path after timing starts, early returns and caught exceptions
                // included.
                ElapsedTicks += Stopwatch.GetTimestamp() - t0;
            }
        }

        internal static bool Refresh()
        {
            // Rien à faire si le nombre d'assemblies chargées n'a pas changé.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.Length == _assemblyCount)
            {
                return false;
            }

            _assemblyCount = assemblies.Length;
            bool added = false;

            foreach (Assembly a in assemblies)
            {
                // Seen.Add returns false for assemblies already handled, so each assembly is
                // scanned at most once.
                if (a == null || !Seen.Add(a))
                {
                    continue;
                }

                // Set before the generated check, so a refresh that finds only generated
                // assemblies still reports true.
                added = true;

                if (IsGenerated(a))
                {
                    continue;
                }

                Assemblies++;
                foreach (Type t in LoadableTypes(a))
                {
                    if (t == null)
                    {
                        continue;
                    }

                    Types++;
                    string full;
                    try
                    {
                        full = t.FullName;
                    }
                    catch (Exception)
                    {
                        full = null;
                    }

                    // First registration wins; later types with the same full name are ignored.
                    if (full != null && !ByFullName.ContainsKey(full))
                    {
                        ByFullName[full] = t;
                    }

                    string shortName = t.Name;
                    if (shortName != null && !ByShortName.ContainsKey(shortName))
                    {
                        ByShortName[shortName] = t;
                    }
                }
            }

            return added;
        }

        // Assemblies générées (DMD, HarmonySharedState, MonoMod.Utils.Cil) : rien à y chercher par nom.
        private static bool IsGenerated(Assembly a)
        {
            // Any failure while reading the assembly name counts as generated, so the assembly is
            // skipped.
            try
            {
                if (a.IsDynamic)
                {
                    return true;
                }

                string nom = a.GetName().Name;
                return nom == null || nom.StartsWith("DMD", StringComparison.Ordinal) || nom.StartsWith("HarmonySharedState", StringComparison.Ordinal) || nom.StartsWith("MonoMod.Utils.Cil", StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The partial list in ReflectionTypeLoadException.Types keeps nulls for types that
                // failed to load, which is why Refresh skips null entries.
                return e.Types ?? new Type[0];
            }
            catch (Exception)
            {
                // Assembly illisible : aucun type.
                return new Type[0];
            }
        }
    }
}
