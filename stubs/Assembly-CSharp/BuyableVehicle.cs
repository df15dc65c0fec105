// Stand-in for the game's BuyableVehicle (Assembly-CSharp): a vehicle sold by the terminal.
// Only the number of vehicles is read (GoldShopSalesFix), so no member is needed.
using System;

[Serializable]
public partial class BuyableVehicle
{
}
