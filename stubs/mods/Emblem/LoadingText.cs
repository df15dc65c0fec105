// Stand-in for the Emblem mod (not the mod itself): the tip shown on the loading screen, drawn
// with the engine's Random, whose state is the same at every launch: the first loading screen of
// a launch always shows the same tip.
namespace Emblem
{
    public static class LoadingText
    {
        private static readonly string[] Tips =
        {
            "Restez groupés dans le bâtiment.",
            "Le vaisseau part à minuit, avec ou sans vous.",
            "Une lampe chargée vaut mieux que deux à plat.",
            "Écoutez avant d'ouvrir une porte.",
            "Le terminal connaît le nom des créatures scannées.",
            "Ne laissez personne seul dans le vaisseau.",
            "Les objets lourds ralentissent la course.",
            "Le talkie-walkie porte loin, les cris aussi.",
            "Un détecteur de radar allume les lumières du vaisseau.",
            "La météo change le prix des lunes.",
            "Les mines se montrent au scan.",
            "Gardez de quoi payer le quota.",
        };

        public static string GetRandomLoadingText()
        {
            return Tips[UnityEngine.Random.Range(0, Tips.Length)];
        }
    }
}
