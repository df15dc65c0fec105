// Stand-in for the LethalLib mod (not the mod itself): its list of registered enemies, each kept
// with the name of the mod (assembly) that registered it. It keeps the EnemyType a mod registers
// as given, even when the enemy's prefab carries an older EnemyType of the same name (the fault).
using System.Collections.Generic;
using System.Reflection;

namespace LethalLib.Modules
{
    public class Enemies
    {
        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public string modName;
        }

        public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy)
        {
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, modName = Assembly.GetCallingAssembly().GetName().Name });
        }
    }
}
