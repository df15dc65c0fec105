// Stand-in for the game's ScanNodeProperties (Assembly-CSharp): what the scanner shows for an
// object.
using UnityEngine;

public partial class ScanNodeProperties : MonoBehaviour
{
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight = true;
    public string headerText;
    public string subText;
    public int scrapValue;
    public int creatureScanID = -1;
    // 0: tool or point of interest, 1: creature, 2: scrap.
    public int nodeType;
}
