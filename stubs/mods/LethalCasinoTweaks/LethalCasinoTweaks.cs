// Stand-in for the LethalCasinoTweaks mod (not the mod itself): its plugin and its key bindings
// (the "double down" key of the blackjack tables, enabled from the start).
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCasinoTweaks
{
    [BepInPlugin("LethalCasinoTweaks", "LethalCasinoTweaks", "1.1.0")]
    public partial class LethalCasinoTweaks : BaseUnityPlugin
    {
        public static CasinoInputActions InputActions;

        private void Awake()
        {
            InputActions = new CasinoInputActions();
            InputActions.DoubleDownKey.Enable();
        }
    }

    public partial class CasinoInputActions
    {
        public InputAction DoubleDownKey { get; set; } = new InputAction("DoubleDownKey", InputActionType.Button, "<Keyboard>/g");
    }
}
