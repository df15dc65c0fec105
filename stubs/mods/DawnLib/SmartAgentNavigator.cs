// Stand-in for the DawnLib mod (not the mod itself): the navigator modded enemies use, searching
// paths in a coroutine until told to stop. Fault included: nothing stops the search when its enemy
// dies.
using System.Collections;
using UnityEngine;

namespace Dawn.Utils
{
    public partial class SmartAgentNavigator : MonoBehaviour
    {
        private Coroutine _searchRoutine;
        // Path searches made so far.
        public int searches;

        public bool IsSearching => _searchRoutine != null;

        public void StartSearchRoutine()
        {
            StopSearchRoutine();
            _searchRoutine = StartCoroutine(Search());
        }

        public void StopSearchRoutine()
        {
            if (_searchRoutine != null) StopCoroutine(_searchRoutine);
            _searchRoutine = null;
        }

        private IEnumerator Search()
        {
            while (true)
            {
                searches++;
                yield return null;
            }
        }
    }
}
