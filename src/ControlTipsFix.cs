/*
 * Replaces the key text in HUD control-tip lines with the local player's actual keyboard and mouse
 * bindings and, when the system language is French, translates the label and common key names.
 * Apply records the language flag and creates one hidden persistent object carrying
 * ControlTipsRunner. Each frame, that runner's LateUpdate walks the HUD lines and sends changed
 * ones through Process. ProcessLine parses "label : [keys] rest" and picks a lookup by label: the
 * Move composite, a named game action, or any enabled action whose name holds a fragment. It then
 * translates if French is set and rebuilds the line.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeldaRex
{
    // Rewrites the HUD control tips with the player's real bindings (Walk from Move, Sprint, Scan from
    // PingScan, and the emote keys from whatever enabled action carries them). On a French system the
    // labels and the usual key names are translated into French as well.
    internal static class ControlTipsFix
    {
        /// <summary>
        /// Set by Apply and read on every ProcessLine call; until Apply runs it keeps its default
        /// of false, so nothing is translated.
        /// </summary>
        internal static bool French;
        /// <summary>
        /// Keeps repeated Apply calls from creating a second runner; Unity's overloaded null check
        /// also makes Apply recreate the object once it has been destroyed.
        /// </summary>
        private static GameObject _runner;

        /// <summary>
        /// TranslateLabel uses these both as exact matches and as prefixes followed by a space, so
        /// "Throw grenade" becomes "Lancer grenade".
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Walk", "Marcher" }, { "Sprint", "Courir" }, { "Scan", "Scanner" },
            { "Emote Menu", "Menu des emotes" }, { "Random Emote", "Emote au hasard" },
            { "Toggle", "Allumer/éteindre" }, { "Use", "Utiliser" }, { "Inspect", "Examiner" },
            { "Throw", "Lancer" }, { "Turn on", "Allumer" }, { "Turn off", "Éteindre" },
            { "Reload", "Recharger" }, { "Eat", "Manger" }, { "Drink", "Boire" },
            { "Swing", "Frapper" }, { "Attack", "Attaquer" }, { "Aim", "Viser" },
            { "Shoot", "Tirer" }, { "Fire", "Tirer" }, { "Open", "Ouvrir" },
            { "Close", "Fermer" }, { "Talk", "Parler" }, { "Lock", "Verrouiller" },
            { "Unlock", "Déverrouiller" }, { "Switch", "Changer" }, { "Charge", "Charger" },
            { "Activate", "Activer" }
        };

        /// <summary>
        /// Looked up against the whole bracket contents, so only a tip holding exactly one key such
        /// as "Shift" or "LMB" is translated, while "Shift/Space" stays as it is.
        /// </summary>
        private static readonly Dictionary<string, string> KeyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Shift", "Maj" }, { "Left Shift", "Maj" },
            { "LMB", "Clic gauche" }, { "Left Button", "Clic gauche" },
            { "RMB", "Clic droit" }, { "Right Button", "Clic droit" },
            { "MMB", "Clic molette" }, { "Middle Button", "Clic molette" },
            { "Space", "Espace" }, { "Enter", "Entrée" }, { "Escape", "Échap" }, { "Backspace", "Retour" }
        };

        internal static bool Apply(Harmony h)
        {
            French = Application.systemLanguage == SystemLanguage.French;
            if (_runner == null)
            {
                // DontDestroyOnLoad keeps the runner alive across scene loads, and HideAndDontSave
                // keeps it out of the hierarchy and out of saved scenes.
                _runner = new GameObject("PeldaRex.AideTouches");
                UnityEngine.Object.DontDestroyOnLoad(_runner);
                _runner.hideFlags = HideFlags.HideAndDontSave;
                _runner.AddComponent<ControlTipsRunner>();
            }
            Plugin.Log.LogInfo("Aide des touches : vraies touches du joueur" + (French ? ", en français (Windows en français)." : " ; textes en anglais (Windows pas en français)."));
            return true;
        }

        /// <summary>
        /// Returns null while the settings or their PlayerInput are not there yet, and also when
        /// reaching them throws, so callers only have to handle null.
        /// </summary>
        private static InputActionAsset Actions()
        {
            try
            {
                return IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                    ? IngamePlayerSettings.Instance.playerInput.actions : null;
            }
            catch (Exception) { return null; }
        }

        private static string Display(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // "<Mouse>/" is 8 characters, so Substring(8) leaves the button part:
            // "<Mouse>/leftButton" gives "leftbutton" and then "LMB", a form KeyNames can
            // translate.
            if (path.StartsWith("<Mouse>/", StringComparison.OrdinalIgnoreCase))
            {
                string button = path.Substring(8).ToLowerInvariant();
                return button == "leftbutton" ? "LMB" : button == "rightbutton" ? "RMB"
                    : button == "middlebutton" ? "MMB" : InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            }
            // A live control's displayName is preferred; if FindControl throws or finds nothing,
            // the readable path without the device name is used.
            InputControl control = null;
            try { control = InputSystem.FindControl(path); } catch (Exception) { }
            string name = control != null && !string.IsNullOrEmpty(control.displayName)
                ? control.displayName : InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            // One-character names are upper-cased, so a letter key reads "W" rather than "w";
            // longer names keep their case.
            return name != null && name.Length == 1 ? name.ToUpperInvariant() : name;
        }

        /// <summary>
        /// Walks the bindings in declaration order and reads effectivePath, so player overrides
        /// count; composites and their parts are skipped, and null means no keyboard or mouse key,
        /// which makes ProcessLine keep the tip's own keys.
        /// </summary>
        private static string FirstKey(InputAction action)
        {
            if (action == null) return null;
            foreach (InputBinding binding in action.bindings)
            {
                if (binding.isComposite || binding.isPartOfComposite) continue;
                string path = binding.effectivePath;
                if (string.IsNullOrEmpty(path)) continue;
                if (path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase)) return Display(path);
            }
            return null;
        }

        /// <summary>
        /// Builds "up/left/down/right" from the keyboard parts of the Move composite, so W, A, S
        /// and D give "W/A/S/D". Only the first keyboard binding for each part name is kept, so a
        /// later composite such as the arrow keys cannot overwrite it. If any of the four parts is
        /// missing, the result is null.
        /// </summary>
        private static string MoveKeys()
        {
            InputActionAsset actions = Actions();
            InputAction move = actions != null ? actions.FindAction("Move") : null;
            if (move == null) return null;
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (InputBinding binding in move.bindings)
            {
                string path = binding.effectivePath;
                if (binding.isPartOfComposite && !string.IsNullOrEmpty(path)
                    && path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase) && !parts.ContainsKey(binding.name))
                    parts[binding.name] = Display(path);
            }
            string up, left, down, right;
            return parts.TryGetValue("up", out up) && parts.TryGetValue("left", out left) && parts.TryGetValue("down", out down) && parts.TryGetValue("right", out right)
                ? up + "/" + left + "/" + down + "/" + right : null;
        }

        private static string GameKey(string action)
        {
            InputActionAsset actions = Actions();
            return FirstKey(actions != null ? actions.FindAction(action) : null);
        }

        /// <summary>
        /// Searches every enabled action, not only the player's asset, comparing names with spaces
        /// removed and lower-cased, so "Open Emote Menu" matches "openemotemenu". The fragment must
        /// therefore be passed lower-case without spaces. The first match that has a keyboard or
        /// mouse key wins, and an exception during the search gives null.
        /// </summary>
        private static string ModKey(string nameFragment)
        {
            try
            {
                foreach (InputAction action in InputSystem.ListEnabledActions())
                    if ((action.name ?? "").Replace(" ", "").ToLowerInvariant().Contains(nameFragment))
                    {
                        string key = FirstKey(action);
                        if (key != null) return key;
                    }
            }
            catch (Exception) { }
            return null;
        }

        internal static string Process(string text)
        {
            // One control-tip line per newline, and only the leading "Label : [keys]" gets rewritten.
            if (text.IndexOf('\n') < 0) return ProcessLine(text);
            // Split keeps empty lines and any trailing empty entry, and Join restores the same
            // newlines, so the line count never changes. The text must not be null; the runner
            // skips null and empty text before calling.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = ProcessLine(lines[i]);
            return string.Join("\n", lines);
        }

        private static string ProcessLine(string text)
        {
            // The colon is searched backwards from the first '[', so in "Drop : item : [G]" the
            // label is "Drop : item". A bracket at index 0, or no colon before it, leaves the line
            // untouched.
            int bracket = text.IndexOf('[');
            int colon = bracket > 0 ? text.LastIndexOf(':', bracket) : -1;
            if (bracket < 0 || colon < 0) return text;
            string label = text.Substring(0, colon).Trim();
            int end = text.IndexOf(']', bracket);
            if (end < 0) return text;
            // Only the first bracket pair is treated as keys; everything after its ']' is carried
            // over unchanged in rest.
            string keys = text.Substring(bracket + 1, end - bracket - 1);
            string rest = text.Substring(end + 1);

            string fromGame = null;
            // French labels are matched too, so a line already rewritten into French is still
            // recognised and gets its keys looked up again.
            if (label.Equals("Walk", StringComparison.OrdinalIgnoreCase) || label.Equals("Marcher", StringComparison.OrdinalIgnoreCase)) fromGame = MoveKeys();
            else if (label.Equals("Sprint", StringComparison.OrdinalIgnoreCase) || label.Equals("Courir", StringComparison.OrdinalIgnoreCase)) fromGame = GameKey("Sprint");
            else if (label.Equals("Scan", StringComparison.OrdinalIgnoreCase) || label.Equals("Scanner", StringComparison.OrdinalIgnoreCase)) fromGame = GameKey("PingScan");
            else if (label.Equals("Emote Menu", StringComparison.OrdinalIgnoreCase) || label.Equals("Menu des emotes", StringComparison.OrdinalIgnoreCase)) fromGame = ModKey("openemotemenu");
            else if (label.Equals("Random Emote", StringComparison.OrdinalIgnoreCase) || label.Equals("Emote au hasard", StringComparison.OrdinalIgnoreCase)) fromGame = ModKey("randomemote");
            // If no binding is found, the tip's own keys stay, so an unknown label or a missing
            // action only loses the live lookup.
            if (fromGame != null) keys = fromGame;

            if (French)
            {
                label = TranslateLabel(label);
                keys = TranslateKeys(keys);
            }
            // The separator is always rebuilt as " : ", so "Sprint: [Shift]" with no binding found
            // becomes "Courir : [Maj]" in French, and even an untranslated line can differ from
            // its input.
            return label + " : [" + keys + "]" + rest;
        }

        /// <summary>
        /// Tries an exact match, then a "Drop " prefix, then any map key followed by a space,
        /// keeping the rest of the label; "Drop Shovel" gives "Lâcher Shovel", and unmatched labels
        /// come back unchanged.
        /// </summary>
        private static string TranslateLabel(string label)
        {
            string exact;
            if (Labels.TryGetValue(label, out exact)) return exact;
            if (label.StartsWith("Drop ", StringComparison.OrdinalIgnoreCase)) return "Lâcher " + label.Substring(5);
            foreach (KeyValuePair<string, string> pair in Labels)
                if (label.StartsWith(pair.Key + " ", StringComparison.OrdinalIgnoreCase)) return pair.Value + label.Substring(pair.Key.Length);
            return label;
        }

        private static string TranslateKeys(string keys)
        {
            string zwsp = keys.EndsWith("\u200B", StringComparison.Ordinal) ? "\u200B" : "";
            string bare = zwsp.Length > 0 ? keys.Substring(0, keys.Length - 1) : keys;
            string translated;
            return (KeyNames.TryGetValue(bare, out translated) ? translated : bare) + zwsp;
        }
    }

    internal sealed class ControlTipsRunner : MonoBehaviour
    {
        private bool _said;
        /// <summary>
        /// Holds the text last written or seen per HUD line; it is reallocated when the line count
        /// changes, which drops all cached entries.
        /// </summary>
        private string[] _last = new string[0];

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so tip text the game sets during Update
        /// is rewritten before that frame is drawn; any exception is swallowed, which keeps one bad
        /// frame from stopping later ones.
        /// </summary>
        private void LateUpdate()
        {
            // When the plugin instance is gone, the runner destroys its own object, which lets a
            // later Apply create a fresh one.
            if (Plugin.Instance == null) { Destroy(gameObject); return; }
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null || hud.controlTipLines == null) return;
                // Controller players are left alone, since only keyboard and mouse bindings are
                // looked up.
                if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController) return;
                if (_last.Length != hud.controlTipLines.Length) _last = new string[hud.controlTipLines.Length];

                for (int i = 0; i < hud.controlTipLines.Length; i++)
                {
                    TextMeshProUGUI line = hud.controlTipLines[i];
                    if (line == null) continue;
                    string text = line.text;
                    // _last holds the rewritten text, so a line this runner already wrote is
                    // skipped instead of being parsed every frame.
                    if (string.IsNullOrEmpty(text) || text == _last[i]) continue;
                    string fixedText = ControlTipsFix.Process(text);
                    if (fixedText != text)
                    {
                        line.text = fixedText;
                        if (!_said) { _said = true; Plugin.Log.LogInfo("Aide des touches : « " + text + " » → « " + fixedText + " »."); }
                    }
                    // Stored even when nothing changed, so a line that needs no rewrite is not
                    // parsed again on the next frame.
                    _last[i] = fixedText;
                }
            }
            catch (Exception) { }
        }
    }
}
