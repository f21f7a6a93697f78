/*
 * Reads angle-bracket syntax from a line's KeyValue. GetAlias returns the bracketed span, and
 * ValidateFormat checks a parameter, an optional ":" action and an optional timeout after a comma,
 * storing Parameter, HasTimeOut and TimeOut on the line as it goes.
 */
using System;
using Zalnovel.Model;

namespace Zalnovel.Core {
    public static class MetaTextLineExtensions {
        /// <summary>
        /// The span runs from the first "&lt;" to the first "&gt;" after it, widened over any run
        /// of "&gt;" that follows: "x &lt;&lt;a&gt;&gt; y" gives "&lt;&lt;a&gt;&gt;". Without such
        /// a pair the result is empty.
        /// </summary>
        public static string GetAlias(this MetaTextLine line) {
            var value = line.KeyValue;
            var i = value.IndexOf("<", StringComparison.Ordinal);
            var j = value.IndexOf(">", StringComparison.Ordinal);
            if (i > -1 && j > i) {
                while (j + 1 < value.Length && value[j + 1] == '>') j++;
                return value.Substring(i, j - i + 1).Trim();
            }
            return "";
        }

        public static bool ValidateFormat(this MetaTextLine line) {
            var i = line.KeyValue;
            var i0 = i.IndexOf("<", StringComparison.Ordinal);
            var j = i0;
            var lCount = 1;
            // Counts nesting from the first "<" until it closes; j becomes -1 when it never does.
            while (j + 1 < i.Length && lCount > 0) {
                j++;
                switch (i[j]) {
                    case '<':
                        lCount++;
                        break;
                    case '>':
                        lCount--;
                        break;
                }
            }
            if (lCount > 0) j = -1;
            var c = i.IndexOf(",", StringComparison.Ordinal);
            // A comma with no parameter, or with an unclosed one, is invalid; text with neither is
            // accepted.
            if (j < 0 && c >= 0) {
                return false;
            }
            if (j >= 0) {
                while (j + 1 < i.Length && i[j + 1] == '>') j++;
                line.Parameter = i.Substring(i0+1, j - i0-1);
                i = i.Substring(j + 1).Trim();
                c = i.IndexOf(",", StringComparison.Ordinal);
                // A comma after the parameter means a timeout follows. For "<x> : <y>, 500" the
                // Parameter is x, the action is <y> and the TimeOut is 500. The timeout must be an
                // angle-bracketed expression or an integer.
                if (c >= 0) {
                    line.HasTimeOut = true;
                    if (i.StartsWith(":")) {
                        var act = i.Substring(1, c - 1).Trim();
                        if (!act.StartsWith("<") || !act.EndsWith(">")) 
                            return false;
                    }
                    var timeOut = i.Substring(c + 1).Trim();
                    line.TimeOut = timeOut;
                    if (!timeOut.StartsWith("<") || !timeOut.EndsWith(">")) {
                        int lTimeOut;
                        if (!int.TryParse(timeOut, out lTimeOut)) 
                            return false;
                    }
                } else {
                    // Without a comma, only an optional ": <expression>" may follow the parameter.
                    i = i.Trim();
                    if (i.StartsWith(":")) {
                        i = i.Substring(1).Trim();
                        return i.StartsWith("<") && i.EndsWith(">");
                    } 
                    return string.IsNullOrEmpty(i.Trim());
                }
            }
            if (i0 >= 0 && j >= 0 || j < 0) return true;
            return false;
        }
    }
}
