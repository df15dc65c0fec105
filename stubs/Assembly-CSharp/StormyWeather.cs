// Stand-in for the game's StormyWeather (Assembly-CSharp): the storm, whose random lightning
// strikes aim at an outdoor AI node.
using UnityEngine;

public partial class StormyWeather : MonoBehaviour
{
    private GameObject[] outsideNodes;
    // Where the last strike hit.
    public Vector3 lastStrikePosition;

    // Start of a stormy day: the outdoor nodes found in the scene.
    public void BeginDay()
    {
        outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
    }

    // Strikes a node drawn from outsideNodes, which is expected to hold live nodes.
    public void LightningStrikeRandom()
    {
        GameObject node = outsideNodes[Random.Range(0, outsideNodes.Length)];
        // What Unity throws when a destroyed object is used.
        if (node == null) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
        LightningStrike(node.transform.position);
    }

    public void LightningStrike(Vector3 strikePosition)
    {
        lastStrikePosition = strikePosition;
    }
}
