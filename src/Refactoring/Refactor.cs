/*
 * String and tree helpers for refactorings on meta text. Variable references are written in angle
 * brackets or with a leading '?'. UpdateValue and Replace substitute such references, and
 * UpdateProcedureBody applies them through a whole body tree. IncreaseStep and
 * IncreaseScenarioStep advance step and section keys. The Select and Find methods walk a node's
 * parent and last children to compute a Place, given as column then line, where text can go.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public static class Refactor
    {
        /// <summary>
        /// Leaves names already in angle brackets or starting with '?' unchanged, so wrapping is
        /// never doubled; "x" becomes "&lt;x&gt;".
        /// </summary>
        public static string MakeVariableName(string var)
        {
            if (var.StartsWith("<") && var.EndsWith(">"))
                return var;
            if (var.StartsWith("?"))
                 return var;
            return "<" + var + ">";
        }

        /// <summary>
        /// For each pair, the key is turned into its reference form ('?' keys as they are, others
        /// wrapped). A value that is itself a bracketed name of another key is replaced by that
        /// key's value, one level deep. Example: {a: "&lt;b&gt;", b: "5"} turns "&lt;a&gt;" into
        /// "5". Pairs apply in dictionary order, so text inserted by one pair can be matched by a
        /// later key.
        /// </summary>
        public static string UpdateValue(string s, IDictionary<string, string> arguments)
        {
            var res = s;
            foreach (var pair in arguments)
            {
                var sf = pair.Key.StartsWith("?") ? pair.Key : "<" + pair.Key + ">";
                var sr = pair.Value;
                if (sr.Length > 1 && sr[0] == '<' && sr[sr.Length - 1] == '>')
                {
                    var x = sr.Substring(1, sr.Length - 2);
                    if (arguments.ContainsKey(x))
                        sr = arguments[x];
                }
                res = Replace(res, sf, sr);
            }
            return res;
        }

        /// <summary>
        /// Replaces each occurrence of var that is followed by the end of the string, a space, ',',
        /// '&gt;', '[' or '.'. Example: "?x" in "?xy ?x." changes only the second occurrence.
        /// Searching resumes after the inserted text, so a new value containing var is not replaced
        /// again.
        /// </summary>
        public static string Replace(string result, string var, string newval)
        {
            var next = 0;
            while (next >= 0)
            {
                next = result.IndexOf(var, next, StringComparison.Ordinal);
                if (next == -1)
                    return result;
                if (result.Length > next + var.Length)
                {
                    if (result[next + var.Length] != ' ' && result[next + var.Length] != ','
                        && result[next + var.Length] != '>' && result[next + var.Length] != '[' && result[next + var.Length] != '.')
                    {
                        next++;
                        continue;
                    }
                }
                var replaced = result.Substring(0, next);
                replaced += newval;
                replaced += result.Substring(next + var.Length);
                result = replaced;
                next += newval.Length;
            }
            return result;
        }

        /// <summary>
        /// Trims and then strips one pair of angle brackets: " &lt;a&gt; " gives "a", and "a" stays
        /// "a".
        /// </summary>
        public static string GetVariableName(string s)
        {
            var res = s.Trim();
            if (res.StartsWith("<", StringComparison.InvariantCulture) && res.EndsWith(">", StringComparison.InvariantCulture))
                res = res.Substring(1, res.Length - 2);
            return res;
        }

        /// <summary>
        /// Returns the variable's value wrapped in angle brackets, or p unchanged when it is not a
        /// known variable.
        /// </summary>
        public static string Eval(string p, IDictionary<string, string> variables)
        {
            string val;
            if (variables.TryGetValue(p, out val))
                return "<" + val + ">";
            return p;
        }

        /// <summary>
        /// Numeric steps are incremented and keep their width: "09" gives "10", and "99" gives
        /// "100". Any other step has its last character advanced to the next code point, and one
        /// ending in 'z' gets "a" appended: "a" gives "b", "z" gives "za".
        /// </summary>
        public static string IncreaseStep(string step)
        {
            int val;
            if (int.TryParse(step, out val))
            {
                val += 1;
                return val.ToString(CultureInfo.InvariantCulture).PadLeft(step.Length, '0');
            }

            var last = step.Length - 1;
            var ch = step[last] + 1;
            if (ch > 'z')
                return step + "a";
            return step.Substring(0, last) + (char)ch;
        }

        /// <summary>
        /// Returns "00" for a node without children, otherwise the step after the last child's key:
        /// children "00" and "01" give "02".
        /// </summary>
        public static string QueryNextSectionIndex(MetaTextLine root)
        {
            return root.Nodes.Count == 0 ? "00" : IncreaseStep(root.Nodes[root.NodesCount - 1].Key);
        }

        /// <summary>
        /// Works like IncreaseStep, except that a step beginning with '*' or '-', alone or followed
        /// by a space, returns just that marker: "* a" gives "*".
        /// </summary>
        public static string IncreaseScenarioStep(string step)
        {
            int val;
            if (int.TryParse(step, out val))
            {
                val += 1;
                return val.ToString(CultureInfo.InvariantCulture).PadLeft(step.Length, '0');
            }
            var st = step;
            if (st.Length > 2)
                st = st.Substring(0, 2);
            switch (st)
            {
                case "* ":
                case "*":
                    return "*";
                case "- ":
                case "-":
                    return "-";
            }
            var last = step.Length - 1;
            var ch = step[last] + 1;
            if (ch > 'z')
                return step + "a";
            return step.Substring(0, last) + (char)ch;
        }

        /// <summary>
        /// Lower-cases only the first character, and only when the string is longer than one
        /// character, so "A" stays "A".
        /// </summary>
        public static string DecapitalizeFirstLetter(string p)
        {
            if (p.Length > 1)
            {
                return p.Substring(0, 1).ToLower() + p.Substring(1);
            }
            return p;
        }

        /// <summary>
        /// Follows the last child down to a leaf and returns the end of that leaf's line.
        /// </summary>
        public static Place SelectLastLine(MetaTextLine l)
        {
            while (true)
            {
                var count = l.Nodes.Count;
                if (l.Nodes.Count == 0)
                    return new Place(l.Length, l.Index);
                l = l.Nodes[count - 1];
            }
        }

        /// <summary>
        /// Recursive form of the same descent, returning the deepest last descendant itself.
        /// </summary>
        public static MetaTextLine FindLatestChildrenLine(MetaTextLine s)
        {
            var count = s.Nodes.Count;
            if (count > 0)
            {
                count--;
                return FindLatestChildrenLine(s.Nodes[count]);
            }
            return s;
        }

        /// <summary>
        /// Returns p spaces; zero gives an empty string.
        /// </summary>
        public static string MakeSpace(int p)
        {
            return "".PadRight(p);
        }

        public static Place SelectBlocks(IList<string> lines, MetaTextLine start, int count)
        {
            var next = start.Parent;
            var x = 0;
            var i = next.Nodes.Count;

            while (x < i && next.Nodes[x] != start)
            {
                x++;
            }

            if (x + count < i)
            {
                var index = next.Nodes[x + count].Index;
                while (index > 0)
                {
                    if (lines[index - 1].Trim().StartsWith(";") || lines[index - 1].Trim().StartsWith("|"))
                        index--;
                    else
                    {
                        break;
                    }
                }
                return new Place(0, index);
            }

            return SelectLastLine(next.Nodes[i - 1]);
        }

        /// <summary>
        /// The result is always the end of the last descendant of the parent's last child; neither
        /// the found index nor count affects it.
        /// </summary>
        public static Place SelectBlocks(MetaTextLine start, int count)
        {
            var next = start.Parent;
            var x = 0;
            var i = next.Nodes.Count;

            while (x < i && next.Nodes[x] != start)
            {
                x++;
            }
            return SelectLastLine(next.Nodes[i - 1]);
        }

        /// <summary>
        /// Climbs from l through its parents to the first node whose key parses as an integer, such
        /// as "01". It returns null when none does, and stops at a node that is its own parent.
        /// </summary>
        public static MetaTextLine FindStep(MetaTextLine l)
        {
            for (; l != null; l = l.Parent)
            {
                int x;
                if (int.TryParse(l.Key, out x))
                    return l;
                if (l == l.Parent)
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Locates s among its parent's children. If a next sibling exists, the result is the end
        /// of the line just above it. If s is the last child, the result is the end of the deepest
        /// last line of its own subtree. The column comes from the length of that entry in lines,
        /// which is indexed by line number. With no parent, or when s is not found, the result is
        /// the end of s itself.
        /// </summary>
        public static Place FindPlaceToInsertAfterBlock(IList<MetaTextLine> lines, MetaTextLine s)
        {
            if (s.Parent != null)
            {
                var nodesCount = s.Parent.Nodes.Count;
                for (var i = 0; i < nodesCount; i++)
                {
                    if (s.Parent.Nodes[i] == s)
                    {
                        i++;
                        if (i < nodesCount)
                        {
                            var index = s.Parent.Nodes[i].Index;
                            index--;
                            var ncursor = lines[index].Length;
                            return new Place(ncursor, index);
                        }
                        if (i == nodesCount)
                        {
                            var node = FindLatestChildrenLine(s.Parent.Nodes[i - 1]);
                            var index = node.Index;
                            var ncursor = lines[index].Length;
                            return new Place(ncursor, index);
                        }
                        break;
                    }
                }
            }
            return new Place(s.Length, s.Index);
        }

        /// <summary>
        /// Keeps the text after the first '.' (only when it sits past position 0) and shortens it:
        /// "Net.SendMessage" becomes "SendMessage" and then "Sm".
        /// </summary>
        public static string NameOf(string protocol)
        {
            var p = protocol.IndexOf(".", StringComparison.Ordinal);
            return CheckNameComplexity(p > 0 ? protocol.Substring(p + 1) : protocol);
        }

        /// <summary>
        /// With two or more capitals, joins them with the first kept upper-case and the rest
        /// lower-cased; otherwise returns p unchanged.
        /// </summary>
        private static string CheckNameComplexity(string p)
        {
            var letters = GetCamelCaseLetters(p);
            if (letters.Length > 1)
            {
                var res = letters[0];
                for (var i = 1; i < letters.Length; i++)
                    res += letters[i].ToLower();
                return res;
            }
            return p;
        }

        /// <summary>
        /// Collects each upper-case character, in order, as a one-character string.
        /// </summary>
        private static string[] GetCamelCaseLetters(string p)
        {
            var res = new List<string>();
            foreach (var ch in p)
            {
                if (char.IsUpper(ch))
                {
                    res.Add(new string(ch, 1));
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes: "\"abc\"" gives "abc".
        /// </summary>
        public static string SimplifyString(string pattern)
        {
            if (pattern.StartsWith("\"") && pattern.EndsWith("\""))
            {
                return pattern.Substring(1, pattern.Length - 2);
            }
            return pattern;
        }

        /// <summary>
        /// Rewrites a body tree with the argument map. First, each child's KeyValue is substituted,
        /// its subtree is handled recursively, and its key is recorded. Then each recorded key that
        /// changes under substitution is removed and re-added under the new key with the same
        /// KeyValue. Under a node whose KeyValue is "Set", a key exactly equal to an argument name
        /// is also replaced by that argument's value. Renaming waits for the second loop so the
        /// child list is not changed while it is being enumerated.
        /// </summary>
        public static void UpdateProcedureBody(MetaTextLine body, Dictionary<string, string> arguments)
        {
            var toRename = new List<string>();
            foreach (var variableLine in body.Nodes)
            {
                toRename.Add(variableLine.Key);
                var new_val = UpdateValue(variableLine.KeyValue, arguments);
                variableLine.KeyValue = new_val; 
                UpdateProcedureBody(variableLine, arguments);
            }

            var isSet = body.KeyValue == "Set";

            foreach (var line in toRename)
            {
                var new_val = UpdateValue(line, arguments);
                if (new_val != line)
                {
                    var vl = body.QueryNode(line);
                    body.RemoveNode(vl);
                    body.AddChildren(new_val, vl.KeyValue);
                }
                else
                {
                    if (isSet && arguments.ContainsKey(line))
                    {
                        var vl = body.QueryNode(line);
                        body.RemoveNode(vl);
                        body.AddChildren(arguments[line], vl.KeyValue);
                    }
                }
            }
        }
    }
}
