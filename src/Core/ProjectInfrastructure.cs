/*
 * String helpers that derive context, component and unit names from file paths and dotted names.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnovel.Core {
    public static class ProjectInfrastructure {
        /// <summary>
        /// Walks up from the path, the path itself included, to the nearest component whose name
        /// starts with "t0": "root/t0x/sub/f" gives "root/t0x", and a path with no such component
        /// gives "". GoalOf returns that component's name.
        /// </summary>
        public static string ContextOf(string x) {
            while (!string.IsNullOrEmpty(x)) {
                var lName = Path.GetFileName(x);
                if (lName.StartsWith("t0")) return x;
                x = Path.GetDirectoryName(x);
                if (string.IsNullOrEmpty(x)) return "";
            }
            return "";
        }

        /// <summary>
        /// Returns the part before the last dot: "a.b.C" gives "a.b", while no dot, or a single dot
        /// at index 0, gives "".
        /// </summary>
        public static string ProtocolOf(string message) {
            var lIndex = message.LastIndexOf(".", StringComparison.Ordinal);
            if (lIndex>0) return message.Substring(0, lIndex);
            return "";
        }

        public static string ComponentNameOf(string x) {
             if (x.StartsWith("Eldavel.")) return x;
            return "Eldavel.InterchangeFormats."+x;
        }

        /// <summary>
        /// Returns the part after the last dot; with no dot, LastIndexOf gives -1 and the whole
        /// string is returned.
        /// </summary>
        public static string UnitNameOf(string p) {
            var lI = p.LastIndexOf(".", StringComparison.Ordinal);
            return p.Substring(lI+1);
        }

        public static string GoalOf(string x) {
            var lContext = ContextOf(x);
            if (string.IsNullOrEmpty(lContext)) return "";
            return Path.GetFileName(lContext);
        }

        public static int ToGeneration(string p, int byDefault = 0) {
            int lResult;
            if (int.TryParse(p, out lResult)) return lResult;
            return byDefault;
        }

        public static string MakeStringList(IList<string>  list) {
            var lResult = "";
            var lCount = list.Count;
            if (lCount < 1) return "";
            lResult = lResult + "\"" + list[0] + "\"";
            for (int i = 1; i < lCount; i++) {
                lResult = lResult + ", \"" + list[i] + "\"";
            }
            return lResult;
        }

        /// <summary>
        /// With root "C:\r" and path "C:\r\A\B\g", name is "A.B" and goal is "g": the folders
        /// between the root and the last backslash, joined with dots.
        /// </summary>
        public static void GetComponentNameAndTarget(string root, string path, out string name, out string goal) {
            var i = path.LastIndexOf("\\", StringComparison.Ordinal);
            var j = root.Length + 1;
            if (i > j) {
                goal = path.Substring(i + 1);
                name = path.Substring(j, i - j).Replace("\\", ".");
            } else {
                goal = "";
                name = path.Substring(i);
            }
        }
    }

}
