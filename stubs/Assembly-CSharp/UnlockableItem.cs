// Stand-in for the game's UnlockableItem (Assembly-CSharp): one entry of UnlockablesList.
using System;

[Serializable]
public partial class UnlockableItem
{
    public string unlockableName;
    // 753 marks an entry that registries skip (see DawnDuplicateKeyFix).
    public int unlockableType;
}
