// Stand-in for the game's Battery (Assembly-CSharp): the charge of a battery-powered item.
using System;

[Serializable]
public partial class Battery
{
    public bool empty;
}
