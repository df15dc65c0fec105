// Stand-in for the LethalLevelLoader mod (not the mod itself): its description of a moon, wrapping
// the game's SelectableLevel with the route price the terminal charges to fly there.
using UnityEngine;

namespace LethalLevelLoader
{
    public partial class ExtendedLevel : ScriptableObject
    {
        [SerializeField] private SelectableLevel selectableLevel;
        [SerializeField] private int routePrice;

        public SelectableLevel SelectableLevel
        {
            get => selectableLevel;
            set => selectableLevel = value;
        }

        public int RoutePrice
        {
            get => routePrice;
            set => routePrice = value;
        }

        // The planet's name without its number: "41 Experimentation" -> "Experimentation".
        public string NumberlessPlanetName
        {
            get
            {
                string name = selectableLevel != null ? selectableLevel.PlanetName ?? "" : "";
                int first = 0;
                while (first < name.Length && !char.IsLetter(name[first])) first++;
                return name.Substring(first).Trim();
            }
        }
    }
}
