/*
 * Adjusts the interior weights that LethalLevelLoader's GetValidExtendedDungeonFlows returns for a
 * moon, through a Harmony postfix installed by Apply. ParseThemed and ParseGroups fill the shared
 * Themed and Groups tables, which every later call reads. AfterWeights reads each entry's name and
 * rarity by reflection and works on double weights. It filters by theme, optionally spreads weight
 * by moon counts, then runs either Rules45 (groups and vanilla floor, with Fill doing the capped
 * distribution) or CapShares alone, and writes integer rarities back into the same list.
 * MoonCounts calls the patched method itself, so the _counting flag must keep the postfix inert
 * during that pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;

namespace PeldaRex
{
    /// <summary>
    /// Intérieurs : les poids calculés par LLL pour chaque lune sont ajustés :
    ///   thèmes : un intérieur lié à certaines lunes ne vient pas ailleurs ;
    ///   équité (option) : un intérieur présent sur peu de lunes pèse plus sur celles-ci ;
    ///   règle 4 : un groupe nommé en option est limité à sa part de chance ;
    ///   règle 5 : chaque intérieur est limité à 35 % ;
    ///   jeu de base : part garantie sur ses lunes.
    /// Une lune qui donne déjà l'essentiel de sa chance à un seul intérieur n'est touchée
    /// que par les thèmes.
    /// </summary>
    internal static class InteriorRulesFix
    {
        // Part maximale d'un intérieur sur une lune.
        internal static float MaxShare = 0.35f;
        /// <summary>
        /// Share of a moon's total weight, after themes, at or above which a single interior marks
        /// the moon as themed; such a moon skips equity, groups, the vanilla floor and the cap.
        /// </summary>
        internal static float ThemedMoonShare = 0.6f;
        // Part garantie du jeu de base sur les lunes du jeu de base.
        internal static float VanillaFloor = 0.40f;
        /// <summary>
        /// Keys are interior names compared without case; values are moon-name fragments matched as
        /// substrings by OnMoon. ParseThemed clears and refills it.
        /// </summary>
        internal static Dictionary<string, string[]> Themed =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        // Règle 4 : groupes nommés dans la config, chacun limité à une part de chance.
        internal sealed class Groupe
        {
            internal string Nom;
            /// <summary>
            /// Strictly between 0 and 1, as ParseGroups enforces; Rules45 uses it only as an upper
            /// bound on the group's combined share, never as a floor.
            /// </summary>
            internal double Part;
            /// <summary>
            /// An interior named in two groups belongs to the first one only, since GroupOf stops
            /// at the first match.
            /// </summary>
            internal HashSet<string> Interieurs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Order matters: the group index used in AfterWeights and Rules45 is the position in this
        /// list.
        /// </summary>
        internal static List<Groupe> Groups = new List<Groupe>();

        // Équité (désactivable dans la config) : on compte les lunes où chaque intérieur peut
        // venir, puis le poids des intérieurs hors groupe et hors jeu de base est réparti entre
        // eux à l'inverse de ce nombre : un intérieur rare pèse plus sur ses lunes.
        internal static bool Equity = true;
        /// <summary>
        /// Reflection handles resolved in Apply; AfterWeights and MoonCounts use _flow, _rarity,
        /// _dungeonName and _planetName without null checks, which Apply makes hold before
        /// patching.
        /// </summary>
        private static FieldInfo _flow;
        private static FieldInfo _rarity;
        private static PropertyInfo _dungeonName;
        private static PropertyInfo _planetName;
        /// <summary>
        /// These two may stay null; then no entry is treated as vanilla and the floor step never
        /// runs.
        /// </summary>
        private static PropertyInfo _flowType;
        private static PropertyInfo _levelType;
        /// <summary>
        /// Moon last logged by Say, so a moon's adjustment is logged once until another moon is
        /// adjusted.
        /// </summary>
        private static string _lastSaid;

        // Méthode de LLL patchée, rappelée pour le comptage des lunes ; pendant ce comptage,
        // le patch ne touche à rien.
        private static MethodInfo _get;
        /// <summary>
        /// Moon count per interior name; null means not computed yet. Apply resets it.
        /// </summary>
        private static Dictionary<string, int> _counts;
        /// <summary>
        /// True only while MoonCounts invokes the patched method; it blocks re-entry into
        /// MoonCounts and makes AfterWeights ignore those results.
        /// </summary>
        private static bool _counting;

        /// <summary>
        /// Entries are name=part:interior,interior separated by semicolons; for example
        /// "Big=0,25:A, B" yields group Big with part 0.25 and interiors A and B. An entry is
        /// skipped without '=' before ':', with an unparsable part, or with a part outside (0, 1).
        /// </summary>
        internal static void ParseGroups(string spec)
        {
            Groups.Clear();
            foreach (string raw in (spec ?? "").Split(';'))
            {
                int eq = raw.IndexOf('=');
                int colon = raw.IndexOf(':');
                double part;
                // A comma in the part becomes a dot so both decimal separators parse under the
                // invariant culture.
                if (eq <= 0 || colon <= eq
                    || !double.TryParse(raw.Substring(eq + 1, colon - eq - 1).Trim().Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out part)
                    || part <= 0 || part >= 1)
                {
                    continue;
                }
                var g = new Groupe { Nom = raw.Substring(0, eq).Trim(), Part = part };
                foreach (string inter in raw.Substring(colon + 1).Split(','))
                {
                    if (inter.Trim().Length > 0)
                    {
                        g.Interieurs.Add(inter.Trim());
                    }
                }
                // A group with no non-blank interior name is dropped, so group indexes count only
                // usable groups.
                if (g.Interieurs.Count > 0)
                {
                    Groups.Add(g);
                }
            }
        }

        /// <summary>
        /// Builds the summary line logged by Apply, with parts as whole percents, e.g. Part 0.3
        /// prints as 30.
        /// </summary>
        internal static string Describe()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Groupe g in Groups)
            {
                sb.Append(g.Nom).Append(' ').Append((g.Part * 100).ToString("0")).Append(
                    " % au plus (").Append(g.Interieurs.Count).Append(" intérieurs) ; ");
            }
            return "jeu de base " + (VanillaFloor * 100).ToString("0") + " % au moins sur ses lunes ; "
                + (sb.Length > 0 ? sb.ToString() : "aucun groupe limité");
        }

        /// <summary>
        /// Entries are interior:moon,moon separated by semicolons; one with no ':' or nothing
        /// before it is skipped, a repeated interior replaces the earlier list, and blank moon
        /// fragments are kept but never match in OnMoon.
        /// </summary>
        internal static void ParseThemed(string spec)
        {
            Themed.Clear();
            foreach (string raw in (spec ?? "").Split(';'))
            {
                int i = raw.IndexOf(':');
                if (i <= 0)
                {
                    continue;
                }
                string[] moons = raw.Substring(i + 1).Split(',');
                for (int j = 0; j < moons.Length; j++)
                {
                    moons[j] = moons[j].Trim();
                }
                Themed[raw.Substring(0, i).Trim()] = moons;
            }
        }

        /// <summary>
        /// Returns false, patching nothing, when a required type, method or member is missing. The
        /// postfix gets the method's first argument as the level and its returned list, whose
        /// flow-with-rarity items it edits in place.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type manager = TypeIndex.Find("LethalLevelLoader.DungeonManager");
            Type fwr = TypeIndex.Find("LethalLevelLoader.ExtendedDungeonFlowWithRarity");
            Type flow = TypeIndex.Find("LethalLevelLoader.ExtendedDungeonFlow");
            Type level = TypeIndex.Find("LethalLevelLoader.ExtendedLevel");
            MethodInfo get = manager != null ? AccessTools.Method(manager, "GetValidExtendedDungeonFlows") : null;
            if (get == null || fwr == null || flow == null || level == null)
            {
                return false;
            }
            _flow = AccessTools.Field(fwr, "extendedDungeonFlow");
            // Either field name is accepted; whichever is found is both read and written as an int
            // rarity.
            _rarity = AccessTools.Field(fwr, "rarity") ?? AccessTools.Field(fwr, "newRarity");
            _dungeonName = AccessTools.Property(flow, "DungeonName");
            _planetName = AccessTools.Property(level, "NumberlessPlanetName");
            _flowType = AccessTools.Property(flow, "ContentType");
            _levelType = AccessTools.Property(level, "ContentType");
            if (_flow == null || _rarity == null || _dungeonName == null || _planetName == null)
            {
                return false;
            }
            _get = get;
            // Clearing the cache makes a repeated Apply recount moons at the next adjusted moon.
            _counts = null;
            h.Patch(get, postfix: new HarmonyMethod(typeof(InteriorRulesFix), "AfterWeights"));
            if (_flowType == null || _levelType == null)
            {
                Plugin.Log.LogWarning("Intérieurs : type (jeu de base ou mod) introuvable dans LethalLevelLoader : règle des 40 % du jeu de base coupée.");
            }
            Plugin.Log.LogInfo("Intérieurs : règles 4 et 5 : " + Describe());
            return true;
        }

        /// <summary>
        /// A missing or non-positive count counts as 1, so the equity division never divides by
        /// zero.
        /// </summary>
        private static int CountOf(Dictionary<string, int> counts, string name)
        {
            int n;
            return counts.TryGetValue(name, out n) && n > 0 ? n : 1;
        }

        // Combien de lunes peuvent envoyer chaque intérieur (Gordion et Liquidation exclues).
        // Une lune l'inclut s'il y a un poids positif et que les thèmes ne l'en excluent pas.
        // Calculé une fois ; en cas d'échec, rien n'est rendu.
        private static Dictionary<string, int> MoonCounts()
        {
            if (_counts != null)
            {
                return _counts;
            }
            // Returning null here, on re-entry or with no method, makes AfterWeights skip equity
            // for that call.
            if (_counting || _get == null)
            {
                return null;
            }
            _counting = true;
            try
            {
                Type pc = TypeIndex.Find("LethalLevelLoader.PatchedContent");
                // The level list is read from PatchedContent as a static property first, then as a
                // static field.
                IList lvls = pc != null
                    ? (Traverse.Create(pc).Property("ExtendedLevels").GetValue() as IList
                        ?? Traverse.Create(pc).Field("ExtendedLevels").GetValue() as IList)
                    : null;
                if (lvls == null)
                {
                    return null;
                }
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                ParameterInfo[] ps = _get.GetParameters();
                int moons = 0;
                foreach (object lvl in lvls)
                {
                    string moon = _planetName.GetValue(lvl, null) as string ?? "";
                    if (moon.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0
                        || moon.IndexOf("Liquidation", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    // The patched method gets the level first, false for each bool parameter and
                    // null for the rest; its postfix returns at once because _counting is set.
                    var a = new object[ps.Length];
                    a[0] = lvl;
                    for (int i = 1; i < ps.Length; i++)
                    {
                        a[i] = ps[i].ParameterType == typeof(bool) ? (object)false : null;
                    }
                    IList flows = _get.Invoke(null, a) as IList;
                    if (flows == null)
                    {
                        continue;
                    }
                    bool any = false;
                    foreach (object fwr in flows)
                    {
                        object flow = _flow.GetValue(fwr);
                        string name = flow != null ? _dungeonName.GetValue(flow, null) as string : null;
                        if (string.IsNullOrEmpty(name) || Convert.ToInt32(_rarity.GetValue(fwr)) <= 0)
                        {
                            continue;
                        }
                        string[] moons2;
                        if (Themed.TryGetValue(name, out moons2) && !OnMoon(moon, moons2))
                        {
                            continue;
                        }
                        counts[name] = (counts.ContainsKey(name) ? counts[name] : 0) + 1;
                        any = true;
                    }
                    // The moon total only feeds the log line; the per-interior counts do not
                    // depend on it.
                    if (any)
                    {
                        moons++;
                    }
                }
                _counts = counts;
                Plugin.Log.LogInfo("Intérieurs : équité : " + counts.Count + " intérieurs comptés sur "
                    + moons + " lunes (un intérieur rare pèse plus sur ses lunes).");
                return _counts;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Intérieurs : équité pas calculée (" + e.GetType().Name + " : " + e.Message + ").");
                // An empty map is cached so the count is not retried: this call returns null and
                // skips equity, but later calls get the empty map, where CountOf gives every
                // interior 1.
                _counts = new Dictionary<string, int>();
                return null;
            }
            finally
            {
                _counting = false;
            }
        }

        /// <summary>
        /// Harmony postfix: __0 is the level passed to the patched method and __result its returned
        /// list. Weights are handled as doubles and written back only if some step changed them.
        /// </summary>
        private static void AfterWeights(object __0, object __result)
        {
            if (_counting)
            {
                return; // ce résultat-là vient du comptage, pas d'une lune de la partie
            }
            try
            {
            IList list = __result as IList;
            if (list == null || list.Count == 0 || __0 == null)
            {
                return;
            }
            string moon = _planetName.GetValue(__0, null) as string ?? "";
            int n = list.Count;
            string[] names = new string[n];
            double[] before = new double[n], w = new double[n];
            for (int i = 0; i < n; i++)
            {
                object fwr = list[i];
                object fl = _flow.GetValue(fwr);
                names[i] = fl != null ? _dungeonName.GetValue(fl, null) as string ?? "?" : "?";
                // Negative rarities count as 0; before keeps the read values for the log.
                before[i] = w[i] = Math.Max(0, Convert.ToInt32(_rarity.GetValue(fwr)));
            }

            // Thèmes d'abord : un intérieur lié à d'autres lunes ne vient pas sur celle-ci.
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                string[] want;
                if (w[i] > 0 && Themed.TryGetValue(names[i], out want) && !OnMoon(moon, want))
                {
                    w[i] = 0;
                    any = true;
                }
            }

            double total = 0;
            // canCome counts interiors still possible after themes; the cap applies only when
            // canCome × MaxShare ≥ 1, so with 0.35 at least 3 interiors, since 2 × 0.35 = 0.7
            // cannot reach 1.
            int canCome = 0;
            for (int i = 0; i < n; i++)
            {
                total += w[i];
                if (w[i] > 0)
                {
                    canCome++;
                }
            }

            // Une lune qui donne presque toute sa chance à un seul intérieur n'est pas rééquilibrée.
            bool themedMoon = false;
            for (int i = 0; i < n; i++)
            {
                // Example: weights 70, 20, 10 give total 100, and 70 ≥ 0.6 × 100, so the moon
                // keeps its weights after themes.
                if (total > 0 && w[i] >= ThemedMoonShare * total)
                {
                    themedMoon = true;
                }
            }

            // Groupe de chaque intérieur et appartenance au jeu de base (sur une lune du jeu de base).
            bool[] isVan = new bool[n];
            int[] grp = new int[n];
            bool hasGroup = false;
            bool hasVan = false;
            if (!themedMoon && total > 0)
            {
                // The floor applies only when both the moon's and the interior's ContentType read
                // "Vanilla" as text, case ignored.
                bool vanMoon = VanillaFloor > 0 && _levelType != null && _flowType != null
                    && string.Equals(Convert.ToString(_levelType.GetValue(__0, null)), "Vanilla",
                           StringComparison.OrdinalIgnoreCase);
                for (int i = 0; i < n; i++)
                {
                    grp[i] = GroupOf(names[i]);
                    var fw = _flow.GetValue(list[i]);
                    isVan[i] = vanMoon && fw != null
                        && string.Equals(Convert.ToString(_flowType.GetValue(fw, null)), "Vanilla",
                               StringComparison.OrdinalIgnoreCase);
                }
                for (int i = 0; i < n; i++)
                {
                    if (w[i] > 0 && grp[i] >= 0)
                    {
                        hasGroup = true; // un groupe prend sa part ; le reste est renormalisé
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    if (w[i] > 0 && isVan[i] && grp[i] < 0)
                    {
                        hasVan = true; // le jeu de base prend sa garantie, qui vient des autres
                    }
                }
            }

            // Équité : le poids des intérieurs hors groupe et hors jeu de base est réparti entre
            // eux à l'inverse du nombre de lunes où chacun peut venir.
            if (Equity && !themedMoon && total > 0)
            {
                // Example: two pooled interiors of weights 30 and 10, counted on 1 and 4 moons,
                // give pool 40 and inv 1.25, so new weights 32 and 8; only the pool's sum is kept,
                // not its old split.
                Dictionary<string, int> counts = MoonCounts();
                if (counts != null)
                {
                    double pool = 0, inv = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (w[i] > 0 && grp[i] < 0 && !isVan[i])
                        {
                            pool += w[i];
                            inv += 1.0 / CountOf(counts, names[i]);
                        }
                    }
                    if (pool > 0 && inv > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            if (w[i] > 0 && grp[i] < 0 && !isVan[i])
                            {
                                w[i] = pool * (1.0 / CountOf(counts, names[i])) / inv;
                            }
                        }
                        total = 0;
                        for (int i = 0; i < n; i++)
                        {
                            total += w[i];
                        }
                        for (int i = 0; i < n; i++)
                        {
                            // Rescaled to steps of 1/10000 of the moon total, each positive weight
                            // kept at least 1; with only those two interiors, 32 and 8 become 8000
                            // and 2000.
                            w[i] = w[i] > 0 ? Math.Max(1, Math.Round(w[i] / total * 10000)) : 0;
                        }
                        total = 0;
                        for (int i = 0; i < n; i++)
                        {
                            total += w[i];
                        }
                        any = true;
                    }
                }
            }

            // Règle 4 (groupes) et jeu de base : parts calculées par Rules45, avec la limite de
            // la règle 5 si assez d'intérieurs peuvent venir. Sinon, règle 5 seule.
            // Poids écrits en paliers de 1/10000.
            if (!themedMoon && total > 0 && (hasGroup || hasVan))
            {
                // w is passed unnormalised; Rules45 normalises it itself, and its shares are
                // compared with w / total to detect a change.
                double[] w2 = Rules45(w, isVan, grp, canCome * MaxShare >= 1 ? MaxShare : 1);
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    if (Math.Abs(w2[i] - w[i] / total) > 1e-6)
                    {
                        changed = true;
                    }
                }
                if (changed)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Shares become integer rarities near 10000 in total; rounding and the
                        // minimum of 1 can shift the sum slightly.
                        w[i] = w2[i] > 0 ? Math.Max(1, Math.Round(w2[i] * 10000)) : 0;
                    }
                    any = true;
                }
            }
            else if (!themedMoon && total > 0 && canCome * MaxShare >= 1)
            {
                // With no group and no vanilla entry, only the cap runs, and only when enough
                // interiors can come for it to be reachable.
                double[] w2 = CapShares(w, MaxShare);
                bool cap = false;
                for (int i = 0; i < n; i++)
                {
                    // Zero weights are left out of the check since CapShares gives them 0 anyway.
                    if (w[i] > 0 && Math.Abs(w2[i] - w[i] / total) > 1e-6)
                    {
                        cap = true;
                    }
                }
                if (cap)
                {
                    for (int i = 0; i < n; i++)
                    {
                        w[i] = w[i] > 0 ? Math.Max(1, Math.Round(w2[i] * 10000)) : 0;
                    }
                    any = true;
                }
            }

            if (!any)
            {
                return;
            }
            for (int i = 0; i < n; i++)
            {
                // Rarities go back into the list objects the patched method returned, so its
                // caller reads the adjusted values.
                _rarity.SetValue(list[i], (int)w[i]);
            }
            Say(moon, names, before, w);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Intérieurs : chances pas ajustées (" + e.GetType().Name + " : " + e.Message + ").");
            }
        }

        /// <summary>
        /// Case-insensitive substring test: fragment "Ex" matches any moon name containing it;
        /// blank fragments never match.
        /// </summary>
        private static bool OnMoon(string moon, string[] moons)
        {
            foreach (string m in moons)
            {
                if (m.Length > 0 && moon.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Part de chaque intérieur, plafonnée à `cap`, le reste réparti selon les parts.
        internal static double[] CapShares(double[] w, double cap)
        {
            // Each pass fixes at cap every interior whose proportional part of what is left would
            // exceed it, until no new one does. Example, weights 6, 2, 1, 1, cap 0.35: pass one
            // fixes 6 (0.6 > 0.35); pass two spreads 0.65 over weights 4, giving 0.35, 0.325,
            // 0.1625, 0.1625. Each changing pass fixes at least one more, so n + 1 passes suffice.
            int n = w.Length;
            bool[] res = new bool[n];
            double[] o = new double[n];
            for (int iter = 0; iter < n + 1; iter++)
            {
                double free = 0;
                int nres = 0;
                for (int i = 0; i < n; i++)
                {
                    if (res[i]) { nres++; } else { free += w[i]; }
                }
                double left = 1 - nres * cap;
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    if (!res[i] && free > 0 && w[i] / free * left > cap + 1e-9)
                    {
                        res[i] = true;
                        changed = true;
                    }
                }
                if (!changed)
                {
                    for (int i = 0; i < n; i++)
                    {
                        o[i] = res[i] ? cap : (free > 0 ? w[i] / free * left : 0);
                    }
                    break;
                }
            }
            return o;
        }

        // Groupe de l'intérieur (-1 s'il n'est dans aucun groupe de la config).
        private static int GroupOf(string name)
        {
            for (int i = 0; i < Groups.Count; i++)
            {
                if (Groups[i].Interieurs.Contains(name))
                {
                    return i;
                }
            }
            return -1;
        }

        // Part de chacun des n intérieurs (somme 1). Chaque groupe est limité à sa part, le jeu
        // de base est porté au moins à VanillaFloor, les autres prennent le reste ; aucun
        // intérieur ne dépasse `cap`. Ce qui n'a pas pu être placé va d'abord aux autres, puis au
        // jeu de base, puis aux groupes.
        internal static double[] Rules45(double[] w, bool[] isVan, int[] grp, double cap)
        {
            // Pools: index g for each config group, ng for vanilla entries outside groups, ng + 1
            // for the rest; zero-share entries join none.
            int n = w.Length, ng = Groups.Count;
            int nKinds = ng + 2;
            double tot = 0;
            for (int i = 0; i < n; i++) { tot += w[i]; }
            double[] s = new double[n];
            for (int i = 0; i < n; i++) { s[i] = tot > 0 ? w[i] / tot : 0; }
            List<int>[] pools = new List<int>[nKinds];
            double[] inPool = new double[nKinds];
            for (int k = 0; k < nKinds; k++) { pools[k] = new List<int>(); }
            for (int i = 0; i < n; i++)
            {
                if (s[i] <= 0) { continue; }
                int k = grp[i] >= 0 ? grp[i] : (isVan[i] ? ng : ng + 1);
                pools[k].Add(i);
                inPool[k] += s[i];
            }
            double[] target = new double[nKinds];
            Array.Copy(inPool, target, nKinds);
            for (int g = 0; g < ng; g++)
            {
                target[g] = Math.Min(inPool[g], Groups[g].Part);
            }
            int vi = ng;
            int oi = ng + 1;
            if (pools[vi].Count > 0)
            {
                // Vanilla is raised toward VanillaFloor but not past cap per vanilla entry: one
                // vanilla entry at 0.2 with floor 0.4 and cap 0.35 gets max(0.2, min(0.4, 0.35)) =
                // 0.35.
                target[vi] = Math.Max(inPool[vi], Math.Min(VanillaFloor, cap * pools[vi].Count));
            }
            double sg = 0;
            for (int k = 0; k < ng + 1; k++) { sg += target[k]; }
            // The others take what groups and vanilla leave; with no other entry, that remainder
            // shows up as shortfall below.
            target[oi] = pools[oi].Count > 0 ? Math.Max(0, 1 - sg) : 0;
            double[] o = new double[n];
            double shortfall = 0;
            for (int k = 0; k < nKinds; k++)
            {
                shortfall += Fill(s, o, pools[k], target[k], cap);
            }
            double afterMain = 0;
            for (int i = 0; i < n; i++) { afterMain += o[i]; }
            // Example, cap 0.35: group A at 0.5 (Part 0.2), vanilla V at 0.2, other B at 0.3.
            // Targets are 0.2, 0.35, 0.45; B stops at 0.35, leaving 0.1. B and V are full, so
            // group A takes it: A 0.3, V 0.35, B 0.35.
            shortfall = Math.Max(shortfall, 1 - afterMain);
            if (shortfall > 1e-9)
            {
                shortfall = Fill(s, o, pools[oi], shortfall, cap);
            }
            if (shortfall > 1e-9)
            {
                shortfall = Fill(s, o, pools[vi], shortfall, cap);
            }
            for (int g = 0; g < ng && shortfall > 1e-9; g++)
            {
                shortfall = Fill(s, o, pools[g], shortfall, cap);
            }
            double tot2 = 0;
            for (int i = 0; i < n; i++) { tot2 += o[i]; }
            if (tot2 > 0)
            {
                // Rescales so the shares sum to 1 even when some shortfall found no place.
                for (int i = 0; i < n; i++) { o[i] /= tot2; }
            }
            return o;
        }

        // Répartit `amount` sur les intérieurs encore libres, au prorata de leurs parts,
        // sans dépasser `cap`. Rend ce qui n'a pas pu être attribué.
        private static double Fill(double[] s, double[] o, List<int> m, double amount, double cap)
        {
            // Only entries with positive share still below cap take part. Each round splits
            // remaining by s; any entry that would pass cap is set to cap, its headroom deducted,
            // and the round repeats. Example: remaining 0.3, shares 0.2 and 0.1 with o at 0.3 and
            // 0, cap 0.35: the first would reach 0.5, so it is set to 0.35, leaving 0.25, all of
            // which goes to the second.
            var free = new List<int>();
            foreach (int i in m)
            {
                if (s[i] > 0 && o[i] < cap - 1e-12) { free.Add(i); }
            }
            double remaining = amount;
            while (remaining > 1e-12 && free.Count > 0)
            {
                double f = 0;
                foreach (int i in free) { f += s[i]; }
                if (f <= 0) { break; }
                var over = new List<int>();
                foreach (int i in free)
                {
                    if (o[i] + remaining * s[i] / f > cap + 1e-12) { over.Add(i); }
                }
                if (over.Count == 0)
                {
                    foreach (int i in free) { o[i] += remaining * s[i] / f; }
                    remaining = 0;
                    break;
                }
                foreach (int i in over)
                {
                    remaining -= cap - o[i];
                    o[i] = cap;
                    free.Remove(i);
                }
            }
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// Logs, once per moon change, the six entries with the highest new weight, each as its
        /// before → after percentage of its own total.
        /// </summary>
        private static void Say(string moon, string[] names, double[] before, double[] after)
        {
            if (moon == _lastSaid)
            {
                return;
            }
            _lastSaid = moon;
            double b = 0, a = 0;
            for (int i = 0; i < names.Length; i++)
            {
                b += before[i];
                a += after[i];
            }
            var order = new List<int>();
            for (int i = 0; i < names.Length; i++)
            {
                order.Add(i);
            }
            order.Sort(delegate (int x, int y) { return after[y].CompareTo(after[x]); });
            var sb = new StringBuilder();
            for (int i = 0; i < order.Count && i < 6; i++)
            {
                int k = order[i];
                sb.Append(names[k]).Append(' ')
                  .Append((b > 0 ? before[k] / b * 100 : 0).ToString("0")).Append(" → ")
                  .Append((a > 0 ? after[k] / a * 100 : 0).ToString("0")).Append(" % ; ");
            }
            Plugin.Log.LogInfo("Intérieurs de « " + moon + " » (règles de Bastien) : " + sb);
        }
    }
}
