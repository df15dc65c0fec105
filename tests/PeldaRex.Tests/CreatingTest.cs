using System.Collections.Generic;
using UnityEngine;

namespace PeldaRex.Tests
{
    // Game objects a test creates, destroyed at its end (DestroyCreated in a finally).
    public abstract class CreatingTest
    {
        protected readonly List<Object> _created = new List<Object>();

        protected T New<T>(string name = null) where T : Component
        {
            var go = new GameObject(name ?? typeof(T).Name);
            _created.Add(go);
            return go.AddComponent<T>();
        }

        protected void DestroyCreated()
        {
            foreach (Object o in _created) if (o != null) Object.DestroyImmediate(o);
            _created.Clear();
        }
    }
}
