// Stand-in for the game's SandSpiderAI (Assembly-CSharp): the spider and the body it wraps and
// hangs.
using System.Collections;
using UnityEngine;

public partial class SandSpiderAI : EnemyAI
{
    public DeadBodyInfo currentlyHeldBody;
    public bool spooledPlayerBody;
    public bool spoolingPlayerBody;
    public Coroutine turnBodyIntoWebCoroutine;
    public float overrideAnimation;
    public AudioClip spoolPlayerSFX;
    public Transform mouthTarget;
    public Mesh playerBodyWebMesh;
    public Material playerBodyWebMat;

    // Wraps the held body; a body dropped during the wrap is not checked again.
    public IEnumerator turnBodyIntoWeb()
    {
        if (currentlyHeldBody == null)
        {
            Debug.LogError("Sand Spider: Tried to wrap body but it could not be found.");
            yield break;
        }
        spoolingPlayerBody = true;
        overrideAnimation = 4.05f;
        creatureAnimator.SetTrigger("spool");
        creatureSFX.PlayOneShot(spoolPlayerSFX);
        yield return new WaitForSeconds(0.9f);
        currentlyHeldBody.ChangeMesh(playerBodyWebMesh, playerBodyWebMat);
        yield return new WaitForSeconds(3.105f);
        spooledPlayerBody = true;
        spoolingPlayerBody = false;
        turnBodyIntoWebCoroutine = null;
    }

    public void HangBodyFromCeiling()
    {
        if (currentlyHeldBody == null)
        {
            Debug.LogError("Sand spider: Held body was null, couldn't hang up");
            return;
        }
        currentlyHeldBody.attachedTo = null;
        currentlyHeldBody = null;
        spooledPlayerBody = false;
    }

    public void CancelSpoolingBody()
    {
        if (turnBodyIntoWebCoroutine != null)
            StopCoroutine(turnBodyIntoWebCoroutine);
        turnBodyIntoWebCoroutine = null;
        spoolingPlayerBody = false;
        spooledPlayerBody = false;
    }
}
