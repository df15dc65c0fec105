// Stand-in for the game's EndOfGameStatUIElements (Assembly-CSharp): the end-of-round texts held
// by HUDManager.statsUIElements (DeathPenalty writes two of them by name).
using System;
using TMPro;

[Serializable]
public partial class EndOfGameStatUIElements
{
    public TextMeshProUGUI penaltyAddition;
    public TextMeshProUGUI penaltyTotal;
}
