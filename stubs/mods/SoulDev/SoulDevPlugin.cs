// Stand-in for the Soul Devourer mod (CaveDwellersSoulDevourer; not the mod itself): its plugin
// class. At load it registers its enemy with LethalLib; the enemy's prefab still carries an older
// EnemyType of the same name (the fault: the game then knows two Soul Devourer types).
using BepInEx;
using LethalLib.Modules;
using UnityEngine;

namespace SoulDev
{
    [BepInPlugin("SoulDev", "CaveDwellersSoulDevourer", "6.3.2")]
    [BepInDependency("LethalLib")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType SoulDevourerType;

        private void Awake()
        {
            var stale = ScriptableObject.CreateInstance<EnemyType>();
            stale.name = "SoulDevType";
            stale.enemyName = "Soul Devourer (old)";
            var prefab = new GameObject("SoulDevourer");
            prefab.AddComponent<SoulDevourerAI>().enemyType = stale;
            SoulDevourerType = ScriptableObject.CreateInstance<EnemyType>();
            SoulDevourerType.name = "SoulDevType";
            SoulDevourerType.enemyName = "Soul Devourer";
            SoulDevourerType.enemyPrefab = EngineHost.MakePrefab(prefab);
            Enemies.RegisterEnemy(SoulDevourerType);
        }
    }
}
