// Stand-in for the game's DeadBodyInfo (Assembly-CSharp): a dead player's body, its tag, what
// holds it and its body parts.
using UnityEngine;

public partial class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public Transform attachedTo;
    public GrabbableObject grabBodyObject;
    public Rigidbody[] bodyParts;

    // The body's tag names its player: "PlayerRagdoll" for player 0, "PlayerRagdoll<id>" for the
    // others (the project only defines tags up to 3).
    public void Start()
    {
        string bodyTag = playerObjectId == 0 ? "PlayerRagdoll" : string.Format("PlayerRagdoll{0}", playerObjectId);
        gameObject.tag = bodyTag;
    }

    // While something holds the body, its parts are given a speed every frame, frozen
    // (kinematic) parts included.
    public void LateUpdate()
    {
        if (attachedTo == null || bodyParts == null)
            return;
        foreach (Rigidbody part in bodyParts)
        {
            if (part == null)
                continue;
            part.velocity = Vector3.zero;
            part.angularVelocity = Vector3.zero;
        }
    }

    // Swaps the body's mesh (and material) for another, e.g. the spider's web cocoon.
    public void ChangeMesh(Mesh changeMesh, Material changeMaterial = null)
    {
        SkinnedMeshRenderer skin = GetComponentInChildren<SkinnedMeshRenderer>();
        if (skin == null)
            return;
        skin.sharedMesh = changeMesh;
        if (changeMaterial != null)
            skin.sharedMaterial = changeMaterial;
    }
}
