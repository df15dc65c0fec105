// Stand-in for Unity's input system package (UnityEngine.InputSystem), not the package itself: an
// action's performed callback, raised while the action is enabled.
using System;

namespace UnityEngine.InputSystem
{
    public sealed partial class InputAction
    {
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }

        public event Action<CallbackContext> performed;

        // Not Unity API: the stand-in's way to press the action's control (the input system calls
        // every performed handler of an enabled action).
        public void Perform()
        {
            if (enabled) performed?.Invoke(new CallbackContext { action = this });
        }
    }
}
