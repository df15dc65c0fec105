// Stand-in for the game's AnimatedObjectFloatSetter (Assembly-CSharp): a mechanism (blast door)
// moving between two states, with movement and end-of-move sounds.
using UnityEngine;

public partial class AnimatedObjectFloatSetter : MonoBehaviour
{
    public AudioSource audioSource;
    public AudioClip trueAudio;
    public AudioClip falseAudio;
    public AudioClip completionTrueAudio;
    public AudioClip completionFalseAudio;
    public float speed = 1f;
    public float currentValue;
    public bool boolValue;

    private bool _moving;

    // The game's way to start a move: the movement sound plays, the end sound comes in Update.
    public void SetBool(bool value)
    {
        boolValue = value;
        _moving = true;
        if (audioSource == null)
            return;
        audioSource.clip = value ? trueAudio : falseAudio;
        audioSource.Play();
    }

    // At the end of the move the end sound is played without checking it exists.
    public void Update()
    {
        if (!_moving)
            return;
        float target = boolValue ? 1f : 0f;
        float step = Time.deltaTime * speed;
        currentValue = currentValue < target ? System.Math.Min(target, currentValue + step) : System.Math.Max(target, currentValue - step);
        if (currentValue != target)
            return;
        _moving = false;
        if (boolValue)
            audioSource.PlayOneShot(completionTrueAudio);
        else
            audioSource.PlayOneShot(completionFalseAudio);
    }
}
