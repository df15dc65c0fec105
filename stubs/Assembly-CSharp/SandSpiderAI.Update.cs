// Stand-in for the game's SandSpiderAI (Assembly-CSharp): the spider's own Update (the base
// enemy's, declared here as the game declares it, so that mods can patch the spider's).
public partial class SandSpiderAI
{
    public override void Update()
    {
        base.Update();
    }
}
