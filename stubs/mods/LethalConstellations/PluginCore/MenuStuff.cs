// Stand-in for the LethalConstellations mod (not the mod itself): its terminal menu of sectors,
// built with the moons priced again.
namespace LethalConstellations.PluginCore
{
    public static partial class MenuStuff
    {
        public static void Init()
        {
            MoonStuff.ModifyMoonPrices();
        }
    }
}
