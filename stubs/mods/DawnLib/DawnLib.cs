// Stand-in for the DawnLib mod (not the mod itself): its plugin, with the JSON settings its data
// containers are written with.
using BepInEx;
using Newtonsoft.Json;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.4.0")]
    public partial class DawnLib : BaseUnityPlugin
    {
        public static JsonSerializerSettings JSONSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
    }
}
