// Stand-in for the game's BushWolfEnemy (Assembly-CSharp): the Kidnapper Fox, its tongue, and the
// nest it walks back to at each AI step (its Update throws when that nest is gone).
using UnityEngine;

public partial class BushWolfEnemy : EnemyAI
{
    public Transform tongue;
    public AudioSource tongueAudio;
    public AudioClip tongueShootSFX;
    // Set by the AI when the fox shoots its tongue.
    public bool shootingTongue;
    public Transform nest;

    private bool _showTongue;

    // The shoot and pull sounds are played on the tongue's source while the tongue is still off;
    // the tongue is only switched on at the end of the frame.
    public override void Update()
    {
        base.Update();
        if (!shootingTongue || isEnemyDead)
            return;
        shootingTongue = false;
        tongueAudio.PlayOneShot(tongueShootSFX);
        tongueAudio.Play();
        _showTongue = true;
    }

    public override void DoAIInterval()
    {
        destination = nest.position;
        base.DoAIInterval();
    }

    public void LateUpdate()
    {
        if (!_showTongue)
            return;
        _showTongue = false;
        tongue.gameObject.SetActive(true);
    }
}
