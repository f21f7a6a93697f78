/*
 * Classifies raw text tokens by their delimiters. Angle brackets mark an expression, which counts
 * as a lambda if it contains a colon and as a variable if it does not; square brackets mark a
 * link, and double quotes mark a string. UnwindString strips a string's quotes, and ToInt64 reads
 * a leading "0x" as hexadecimal and anything else as decimal.
 */
using System;
using Zalnovel.Refactoring;

namespace Zalnovel.Core {
    public static class MetaText {
        public static bool IsLambda(string x) {
            return x.StartsWith("<") && x.EndsWith(">") && x.IndexOf(":", StringComparison.InvariantCulture) > 0;
        }

        public static bool IsVariable(string x) {
            return x.StartsWith("<", StringComparison.InvariantCulture) && x.EndsWith(">", StringComparison.InvariantCulture) &&
                !x.Contains(":");
        }

        public static bool IsExpression(string x) {
            return x.StartsWith("<") && x.EndsWith(">");
        }

        public static bool IsLink(string x) {
            return x.StartsWith("[") && x.EndsWith("]");
        }

        public static bool IsString(string x) {
            return x.StartsWith("\"") && x.EndsWith("\"");
        }

        public static string UnwindString(string x) {
            if (IsString(x)) return x.Substring(1, x.Length - 2);
            return x;
        }

        public static long ToInt64(string val) {
            if (val.StartsWith("0x")) {
                return Convert.ToInt64(val, 16);
            }
            return Convert.ToInt64(val);
        }
    }
}
