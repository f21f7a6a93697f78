/*
 * Splits a "key: value" string at its first colon and trims both halves; with no colon the whole
 * string is the key and the value is empty.
 */
using System;

namespace Zalnovel.Model
{
    /// <summary>данные в строке записанные как key: value</summary>
    public static class Pair
    {
        public static void Split(string source, out string key, out string value)
        {
            // Only the first colon splits, so "a: b:c" gives key "a" and value "b:c".
            int i = source.IndexOf(':');
            if (i >= 0) {
                key = source.Substring(0, i).Trim();
                value = source.Substring(i + 1).Trim();
            } else {
                key = source;
                value = string.Empty;
            }
        }

        public static string GetValue(string source)
        {
            int i = source.IndexOf(':');
            return i >= 0 ? source.Substring(i + 1).Trim() : "";
        }

        public static string GetKey(string source)
        {
            int i = source.IndexOf(':');
            return i >= 0 ? source.Substring(0, i).Trim() : source;
        }
    }
}
