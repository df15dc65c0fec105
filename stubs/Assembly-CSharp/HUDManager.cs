// Stand-in for the game's HUDManager (Assembly-CSharp): the player's screen texts (tips, control
// tips, loading text, end-of-round stats) and the new-scrap window. It has no loadingDarkenScreen
// (gone in v81, RouletteBetHudFix checks its absence).
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public partial class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI loadingText;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public EndOfGameStatUIElements statsUIElements = new EndOfGameStatUIElements();
    // Items waiting to be shown in the "new scrap found" window.
    public List<GrabbableObject> itemsToBeDisplayed = new List<GrabbableObject>();
    // Copy shown by the "new scrap found" window.
    public GameObject displayedScrapCopy;

    private void Awake()
    {
        Instance = this;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false)
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
    }

    // End of round: 20 % of the credits per dead player whose body was not brought back, 8 % per
    // body brought back, never below 60 credits (or the credits held when lower); the stats texts
    // show the penalty.
    public void ApplyPenalty(int playersDead, int bodiesInsured)
    {
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        int initialGroupCredits = terminal.groupCredits;
        float dueDeath = 0.2f;
        bodiesInsured = Mathf.Max(bodiesInsured, 0);
        int penaltyCap = Mathf.Min(terminal.groupCredits, 60);
        for (int i = 0; i < playersDead - bodiesInsured; i++)
            terminal.groupCredits = Mathf.Clamp(terminal.groupCredits - (int)(initialGroupCredits * dueDeath), penaltyCap, 10000000);
        for (int i = 0; i < bodiesInsured; i++)
            terminal.groupCredits = Mathf.Clamp(terminal.groupCredits - (int)(initialGroupCredits * (dueDeath / 2.5f)), penaltyCap, 10000000);
        float penalty = dueDeath * 100f * (playersDead - bodiesInsured);
        if (statsUIElements.penaltyAddition != null)
            statsUIElements.penaltyAddition.text = string.Format("{0} casualties: -{1}%\n({2} bodies recovered)", playersDead, penalty, bodiesInsured);
        if (statsUIElements.penaltyTotal != null)
            statsUIElements.penaltyTotal.text = string.Format("DUE: ${0}", initialGroupCredits - terminal.groupCredits);
    }

    // Server: a joining client asks for every player's level.
    public void SyncAllPlayerLevelsServerRpc()
    {
    }

    // Shows the first waiting item in the window: a copy of its prefab, far from the level.
    public void DisplayNewScrapFound()
    {
        if (itemsToBeDisplayed.Count == 0) return;
        GrabbableObject item = itemsToBeDisplayed[0];
        itemsToBeDisplayed.RemoveAt(0);
        if (displayedScrapCopy != null) Object.Destroy(displayedScrapCopy);
        displayedScrapCopy = Object.Instantiate(item.itemProperties.spawnPrefab, new Vector3(0f, -400f, 0f), Quaternion.identity);
    }
}
