using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Terminal : à son ouverture, la taille du texte est calculée (TMP_Text.ForceMeshUpdate) et le
    // curseur placé (TMP_InputField.ForceLabelUpdate) tout de suite, dans BeginUsingTerminal. Sinon
    // TextMeshPro fait les deux à la reconstruction suivante du canevas, et le curseur demande une
    // reconstruction depuis l'intérieur de celle-ci : « Trying to add Caret ... for graphic rebuild
    // while we are already inside a graphic rebuild loop » à la première ouverture. Chez chaque
    // joueur.
    internal static class TerminalCaretLayoutFix
    {
        private static FieldInfo _screenText;      // Terminal.screenText (TMP_InputField)
        private static PropertyInfo _textComponent; // TMP_InputField.textComponent (TMP_Text)
        private static MethodInfo _forceLabel;      // TMP_InputField.ForceLabelUpdate()
        private static MethodInfo _forceMesh;       // TMP_Text.ForceMeshUpdate(...)

        internal static bool Apply(Harmony h)
        {
            MethodInfo begin = AccessTools.Method(typeof(Terminal), "BeginUsingTerminal");
            _screenText = AccessTools.Field(typeof(Terminal), "screenText");
            Type input = _screenText != null ? _screenText.FieldType : null;
            _textComponent = input != null ? AccessTools.Property(input, "textComponent") : null;
            _forceLabel = input != null ? AccessTools.Method(input, "ForceLabelUpdate", Type.EmptyTypes) : null;
            _forceMesh = _textComponent != null ? AccessTools.Method(_textComponent.PropertyType, "ForceMeshUpdate") : null;
            if (begin == null || _textComponent == null || _forceLabel == null || _forceMesh == null)
            {
                return false;
            }
            h.Patch(begin, postfix: new HarmonyMethod(typeof(TerminalCaretLayoutFix), nameof(Postfix)));
            return true;
        }

        private static void Postfix(Terminal __instance)
        {
            try
            {
                object input = __instance != null ? _screenText.GetValue(__instance) : null;
                if (input == null || (input is UnityEngine.Object o && o == null))
                {
                    return;
                }
                object text = _textComponent.GetValue(input, null);
                if (text != null && !(text is UnityEngine.Object t && t == null))
                {
                    _forceMesh.Invoke(text, Defaults(_forceMesh));
                }
                _forceLabel.Invoke(input, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Terminal : mise en page du texte et du curseur impossible à l'ouverture (" + (e.InnerException ?? e).Message + ").");
            }
        }

        // The optional parameters of ForceMeshUpdate get their declared defaults.
        private static object[] Defaults(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                    : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            }
            return args;
        }
    }
}
