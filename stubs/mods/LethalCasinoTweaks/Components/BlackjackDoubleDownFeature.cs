// Stand-in for the LethalCasinoTweaks mod (not the mod itself): each blackjack table subscribes to
// the "double down" key when it starts and never unsubscribes: once the table is destroyed, every
// press still runs its handler, which reaches the destroyed table (MissingReferenceException).
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalCasinoTweaks.Components
{
    public partial class BlackjackDoubleDownFeature : MonoBehaviour
    {
        // Double downs asked at this table.
        public int doubleDowns;

        private void Start()
        {
            LethalCasinoTweaks.InputActions.DoubleDownKey.performed += OnActivateDoubleDown;
        }

        public void OnActivateDoubleDown(InputAction.CallbackContext context)
        {
            if (gameObject.activeInHierarchy)
                doubleDowns++;
        }
    }
}
