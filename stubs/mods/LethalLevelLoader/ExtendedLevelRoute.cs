// Stand-in for the LethalLevelLoader mod (not the mod itself): a moon's route lock, shown at the
// terminal with its text.
namespace LethalLevelLoader
{
    public partial class ExtendedLevel
    {
        public bool IsRouteLocked { get; set; }
        public bool IsRouteHidden { get; set; }
        public string LockedRouteNodeText { get; set; } = "";
    }
}
