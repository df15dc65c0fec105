// Stand-in for Unity's input system package (UnityEngine.InputSystem), not the package itself:
// actions with their bindings and binding overrides, action maps and assets, the list of enabled
// actions, and control paths read against a keyboard and a mouse (the devices the stand-in has).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public struct InputBinding
    {
        public InputBinding(string path, string action = null)
        {
            this.path = path;
            this.action = action;
            name = null;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        // The override the player chose, else the default path.
        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;
    }

    public sealed partial class InputAction
    {
        private static readonly List<InputAction> Enabled = new List<InputAction>();
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) bindingList.Add(new InputBinding(binding, name));
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => bindingList.ToArray();
        public bool enabled { get; private set; }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            Enabled.Add(this);
        }

        public void Disable()
        {
            enabled = false;
            Enabled.Remove(this);
        }

        internal static List<InputAction> ListEnabled() => new List<InputAction>(Enabled);
        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only action names match here, without regard to case, while the package's FindAction
            // also accepts an action's ID.
            InputAction found = actionList.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'");
            return found;
        }

        public void Enable() { foreach (InputAction a in actionList) a.Enable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> mapList = new List<InputActionMap>();

        // "Action" is looked up in every map, "Map/Action" in that map only.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            // As in the map lookup, only names are matched here, while the package also accepts
            // IDs.
            if (actionNameOrId != null)
            {
                int slash = actionNameOrId.IndexOf('/');
                if (slash >= 0)
                {
                    string map = actionNameOrId.Substring(0, slash);
                    found = mapList.FirstOrDefault(m => string.Equals(m.name, map, StringComparison.OrdinalIgnoreCase))?.FindAction(actionNameOrId.Substring(slash + 1));
                }
                else
                {
                    found = mapList.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
                }
            }
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'");
            return found;
        }
    }

    // How actions, maps and bindings are built from code, as in the package.
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name) { asset = asset };
            asset.mapList.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = map };
            map.actionList.Add(action);
            return action;
        }
    }

    public class InputControl
    {
        internal InputControl(string device, string name)
        {
            this.device = device;
            this.name = name;
            displayName = InputControlPath.DisplayName(name);
        }

        internal string device { get; }
        public string name { get; }
        public string displayName { get; }
        public string path => "/" + device + "/" + name;
        public override string ToString() => path;
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        // "<Keyboard>/space" gives "Space [Keyboard]", or "Space" with OmitDevice.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            // The control argument and UseShortNames are ignored here, and names come from
            // DisplayName's spelling of the path. The package takes display names from the device
            // layouts and can use the control given.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            if (!Split(path, out string device, out string controlName)) return path;
            string text = DisplayName(controlName);
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || device == null ? text : text + " [" + device + "]";
        }

        // "<Layout>/control": the device layout (without brackets) and the control's name.
        internal static bool Split(string path, out string device, out string control)
        {
            device = null;
            control = null;
            int slash = path.IndexOf('/');
            if (slash < 0) return false;
            string head = path.Substring(0, slash);
            if (head.StartsWith("<") && head.EndsWith(">")) device = head.Substring(1, head.Length - 2);
            else if (head != "*" && head.Length > 0) device = head;
            control = path.Substring(slash + 1);
            return control.Length > 0;
        }

        // The name shown for a control: "w" gives "W", "leftButton" gives "Left Button".
        internal static string DisplayName(string control)
        {
            if (string.IsNullOrEmpty(control)) return control;
            if (control.Length == 1) return control.ToUpperInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (i == 0) { sb.Append(char.ToUpperInvariant(c)); continue; }
                if (char.IsUpper(c)) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public static class InputSystem
    {
        // The devices of the stand-in: a keyboard and a mouse.
        private static readonly string[] Devices = { "Keyboard", "Mouse" };

        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!InputControlPath.Split(path, out string device, out string control)) return null;
            // Only the device names Keyboard and Mouse are known here, and a control is never
            // checked to exist on them. The package resolves the path against the connected
            // devices.
            string found = Devices.FirstOrDefault(d => string.Equals(d, device, StringComparison.OrdinalIgnoreCase));
            if (found == null || control.IndexOfAny(new[] { '/', '*', '{', '#' }) >= 0) return null;
            // A new InputControl is made on every call, so two lookups of one path do not give the
            // same object. In the package they give the same control.
            return new InputControl(found, control);
        }

        public static List<InputAction> ListEnabledActions() => InputAction.ListEnabled();
    }

    public partial class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
