// Stand-in for the DawnLib mod (not the mod itself): the info DawnLib keeps for a moon (its level,
// its terminal pages and its route price), and the handler that writes that price on the pages each
// time the terminal shows them. Fault included: the price is written back whatever set the pages to
// something else (a moon already paid for, free since).
namespace Dawn
{
    public partial class DawnMoonInfo
    {
        public SelectableLevel Level { get; set; }
        // The "route <moon>" page and its confirmation (receipt) page.
        public TerminalNode RouteNode { get; set; }
        public TerminalNode ReceiptNode { get; set; }
        public int RoutePrice { get; set; }
    }

    public static partial class MoonRegistrationHandler
    {
        public static void UpdateMoonPrice(DawnMoonInfo moonInfo)
        {
            if (moonInfo.RouteNode != null) moonInfo.RouteNode.itemCost = moonInfo.RoutePrice;
            if (moonInfo.ReceiptNode != null) moonInfo.ReceiptNode.itemCost = moonInfo.RoutePrice;
        }
    }
}
