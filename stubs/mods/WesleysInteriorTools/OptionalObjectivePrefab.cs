// Stand-in for the WesleysInteriorTools mod (not the mod itself): an optional objective looks for
// its controller in the interior a frame after it starts and destroys itself when there is none,
// on every peer alike; on a client, destroying the spawned network object is refused by Netcode
// ("Invalid Destroy") and leaves the objective half gone.
using System.Collections;
using UnityEngine;

namespace WesleysInteriorTools.Features
{
    public partial class OptionalObjectivePrefab : MonoBehaviour
    {
        public string controllerName = "ObjectiveController";

        private void Start()
        {
            StartCoroutine(FindControllerCoroutine());
        }

        private IEnumerator FindControllerCoroutine()
        {
            yield return null;
            if (GameObject.Find(controllerName) == null) Object.Destroy(gameObject);
        }
    }
}
