// Stand-in for the Welcome To Ooblterra mod (not the mod itself): the Lurker, left unfinished by
// the author: it has no state at all.
namespace Welcome_To_Ooblterra.Enemies
{
    public class LurkerAI : WTOEnemy
    {
    }
}
