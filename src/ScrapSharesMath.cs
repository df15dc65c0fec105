using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PeldaRex
{
    // Calcul pur du poids de tirage du butin, écrit à part du correctif pour pouvoir
    // être essayé sans le jeu : pas de reflection ni d'UnityEngine ici, seulement
    // des arguments et un résultat.
    internal static class ScrapSharesMath
    {
        // Rôle d'une famille dans la répartition : parts inchangées, baissées ou montées.
        internal const int Unchanged = 0;
        internal const int Lowered = 1;
        internal const int Raised = 2;

        // Facteurs qui donnent à chaque famille la part demandée. La part cible d'une famille
        // part de sa part naturelle (proportionnelle aux poids) : celles qui baissent prennent
        // au plus cette part, celles qui montent au moins, bornée par tau × montant unitaire et
        // par le plafond par objet. tau est cherché par bissection pour que le total vaille 1.
        // Retourne null sans poids positif, sans famille à changer, ou si aucun tau ne convient.
        internal static double[] FamilyFactors(IList<double> w, IList<int> family, IList<int> cat,
            IList<double> unit, double itemCap)
        {
            // Each family[i] must lie in [0, cat.Count), and unit needs at least cat.Count
            // entries.
            int nf = cat.Count;
            double total = 0;
            double[] fw = new double[nf];
            double[] fmax = new double[nf];
            for (int i = 0; i < w.Count; i++)
            {
                if (w[i] <= 0) continue; // poids nul : on ne touche pas
                total += w[i];
                fw[family[i]] += w[i];
                // fmax holds the heaviest item of each family. With family weight 30, heaviest
                // item 10 and itemCap 0.1, the cap is 0.3, which keeps that item at a share of
                // 0.1.
                if (w[i] > fmax[family[i]]) fmax[family[i]] = w[i];
            }
            if (total <= 0) return null;

            bool other = false;
            for (int f = 0; f < nf; f++) if (fw[f] > 0 && cat[f] != Unchanged) other = true;
            if (!other) return null;

            Func<double, double[]> target = tau =>
            {
                double[] T = new double[nf];
                for (int f = 0; f < nf; f++)
                {
                    if (fw[f] <= 0) continue;
                    double prop = fw[f] / total;
                    double cap = itemCap * fw[f] / fmax[f];
                    // Every target share is non-decreasing in tau, so totalOf is monotone and
                    // bisection finds the crossing.
                    if (cat[f] == Lowered) T[f] = Math.Min(prop, Math.Min(tau * unit[f], Math.Max(cap, 0)));
                    else if (cat[f] == Raised) T[f] = Math.Max(prop, Math.Min(tau * unit[f], cap));
                    else T[f] = prop;
                }
                return T;
            };
            Func<double, double> totalOf = tau =>
            {
                double s = 0;
                foreach (double v in target(tau)) s += v;
                return s;
            };
            // A solution requires totalOf(0) <= 1 <= totalOf(1). At tau 0, lowered families fall
            // to 0 while raised ones keep their natural share.
            if (totalOf(1) < 1 || totalOf(0) > 1) return null;

            double lo = 0, hi = 1;
            // 60 halvings shrink [0,1] below double precision.
            for (int i = 0; i < 60; i++)
            {
                double mid = (lo + hi) / 2;
                if (totalOf(mid) < 1) lo = mid; else hi = mid;
            }
            double[] T2 = target((lo + hi) / 2);
            // Dividing by the sum removes the leftover bisection error, so the shares add up to
            // exactly 1.
            double sum = 0;
            foreach (double v in T2) sum += v;
            double[] F = new double[nf];
            // Each factor is target share over natural share. A natural share of 0.4 with a target
            // of 0.2 gives 0.5. Families without positive weight keep 1.
            for (int f = 0; f < nf; f++) F[f] = fw[f] > 0 ? (T2[f] / sum) / (fw[f] / total) : 1;
            return F;
        }

        // Groupe de montant d'un niveau de risque : 0 = Safe, D et C (suffixes + et -
        // inclus), 1 = commençant par B, 2 = commençant par A, 3 = tout le reste.
        internal static int RiskGroup(string risk)
        {
            string r = (risk ?? "").Trim();
            // "Safe", "C+" and "d--" give 0, "B+" gives 1, and "S" gives 3.
            if (Regex.IsMatch(r, "^(Safe|[DC][+-]*)$", RegexOptions.IgnoreCase)) return 0;
            if (r.StartsWith("B", StringComparison.OrdinalIgnoreCase)) return 1;
            if (r.StartsWith("A", StringComparison.OrdinalIgnoreCase)) return 2;
            return 3;
        }

        // Montant cible : taille × tarif du groupe × valeur et quantité de la météo (ramenées
        // à zéro si négatives). Groupe hors plage ramené aux bornes (au-delà = dernier tarif).
        internal static double TargetMoney(double size, int group, IList<double> tariffs,
            double weatherValue, double weatherAmount)
        {
            if (size <= 0 || tariffs == null || tariffs.Count == 0) return 0;
            // With 4 tariffs, group 7 uses tariffs[3] and group -1 uses tariffs[0].
            double tariff = tariffs[Math.Max(0, Math.Min(tariffs.Count - 1, group))];
            // Size 2, tariff 100, value 1.5 and amount 0.5 give 150.
            return size * tariff * Math.Max(0, weatherValue) * Math.Max(0, weatherAmount);
        }

        // Relit une liste de tarifs séparés par virgule ou point-virgule, de même longueur
        // que le nombre de groupes, positifs ; à défaut, la valeur de repli.
        internal static double[] ParseNumbers(string text, double[] fallback)
        {
            var result = new List<double>();
            foreach (string raw in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double v;
                // One unreadable or negative entry rejects the whole list. Zero is accepted.
                if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v < 0)
                    return fallback;
                result.Add(v);
            }
            // "1;2,3" yields 3 values, and any other count falls back.
            return result.Count == fallback.Length ? result.ToArray() : fallback;
        }

        // Relit une liste de noms séparés par virgule ou point-virgule, espaces retirés,
        // sans tenir compte de la casse ; liste vide = aucun nom.
        internal static HashSet<string> ParseNames(string text)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                if (name.Length > 0) result.Add(name);
            }
            return result;
        }
    }
}
