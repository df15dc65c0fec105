// Stand-in for BepInEx 5 (BepInEx.dll): the conversions between a setting's value and its text in the
// settings file. Invariant culture; booleans as lowercase true/false; strings escaped; enums by name.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, booleans, enums and the built-in numeric types are accepted here. BepInEx
        /// 5 also converts Color, Vector2, Vector3, Vector4 and Quaternion.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)
            || type == typeof(decimal);

        internal static string ConvertToString(object value, Type valueType)
        {
            if (value == null)
                return "";
            if (valueType == typeof(string))
                return Escape((string)value);
            if (valueType == typeof(bool))
                return value.ToString().ToLowerInvariant();
            if (valueType.IsEnum)
                return value.ToString();
            // Any other type falls through to Convert.ToString here. BepInEx instead throws
            // InvalidOperationException for a type it has no converter for.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                // A Windows path written with single backslashes is kept as it is.
                if (Regex.IsMatch(value, @"^""?\w:\\(?!\\)(?!.+\\\\)"))
                    return value;
                return Unescape(value);
            }
            if (valueType == typeof(bool))
                return bool.Parse(value);
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return string.Empty;
            var sb = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
            {
                switch (c)
                {
                    case '\0': sb.Append(@"\0"); break;
                    case '\a': sb.Append(@"\a"); break;
                    case '\b': sb.Append(@"\b"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\v': sb.Append(@"\v"); break;
                    case '\f': sb.Append(@"\f"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '\\': sb.Append(@"\\"); break;
                    case '\"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return txt;
            var sb = new StringBuilder(txt.Length);
            for (int i = 0; i < txt.Length;)
            {
                int j = txt.IndexOf('\\', i);
                if (j < 0 || j == txt.Length - 1)
                    j = txt.Length;
                sb.Append(txt, i, j - i);
                if (j >= txt.Length)
                    break;
                char c = txt[j + 1];
                switch (c)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\'': sb.Append('\''); break;
                    case '\"': sb.Append('\"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(c); break;
                }
                i = j + 2;
            }
            return sb.ToString();
        }
    }
}
