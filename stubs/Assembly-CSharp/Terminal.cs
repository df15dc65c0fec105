// Stand-in for the game's Terminal (Assembly-CSharp): the ship's terminal (credits, shop, pages).
using Unity.Netcode;
using UnityEngine;

public partial class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    // Sale percentage of each item, then of each vehicle (100 = no sale).
    public int[] itemSalesPercentages = new int[0];
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public bool terminalInUse;
    // The terminal's text and caret.
    public TMPro.TMP_InputField screenText;

    private void Start()
    {
        itemSalesPercentages = new int[buyableItemsList.Length + buyableVehicles.Length];
        for (int i = 0; i < itemSalesPercentages.Length; i++) itemSalesPercentages[i] = 100;
    }

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        if (screenText != null) screenText.ActivateInputField();
    }

    // Buys the page's item or route when the credits allow it; a route sends the ship to its moon.
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.itemCost > groupCredits) return;
        groupCredits -= node.itemCost;
        StartOfRound round = StartOfRound.Instance;
        if (node.buyRerouteToMoon >= 0 && round != null && node.buyRerouteToMoon < round.levels.Length)
            round.ChangeLevelClientRpc(node.buyRerouteToMoon, groupCredits);
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
    }
}
