// Stand-in for the Biodiversity mod (not the mod itself): the Ogopogo, a water monster that moves by
// itself and never uses the NavMeshAgent its prefab carries (the game still turns that agent on, off
// the nav mesh, whenever the AI changes hands).
namespace Biodiversity.Creatures.Ogopogo
{
    public partial class OgopogoAI : EnemyAI
    {
    }
}
