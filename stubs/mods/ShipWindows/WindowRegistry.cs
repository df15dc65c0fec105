// Stand-in for the ShipWindows mod (not the mod itself): its window registry. A window always
// unlocked is in the ship from the start; any other is offered for purchase in the terminal.
using System.Collections.Generic;
using System.Linq;

namespace ShipWindows
{
    public class WindowInfo
    {
        public string windowName;
        public bool alwaysUnlocked;
    }

    public class WindowRegistry
    {
        public List<WindowInfo> Windows { get; } = new List<WindowInfo>();

        // The windows the terminal sells.
        public IEnumerable<WindowInfo> ForSale() => Windows.Where(w => !w.alwaysUnlocked);
    }
}
