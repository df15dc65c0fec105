// Stand-in for the LethalLevelLoader mod (not the mod itself): the moon the ship is at.
namespace LethalLevelLoader
{
    public static partial class LevelManager
    {
        public static ExtendedLevel CurrentExtendedLevel { get; set; }
    }
}
