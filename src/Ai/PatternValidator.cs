/*
 * Validates a tree of lines against a pattern tree and reports each mismatch to a logging stream
 * instead of stopping. The value of each pattern line picks its mode: Explicit lists the expected
 * children, Collection applies one rule to every child, Any accepts anything and Denied forbids
 * children. Checks descend through Structure entries by calling Check again for each child. Every
 * mismatch becomes an error or warning, built from the Error, Warning and QuickFix entries of the
 * pattern line that failed.
 */
using Zalnovel.Meta;
using Zalnovel.Model;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalnovel.Ai
{
    public class PatternValidator
    {
        /// <summary>
        /// A null pattern means no constraint, so it passes. The result is false only for Denied
        /// with children or for an unknown mode. Explicit and Collection always return true, so
        /// their problems appear only as reported messages, and recursive calls ignore the result.
        /// </summary>
        public bool Check(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            if (pattern == null)
                return true;

            switch (pattern.KeyValue)
            {
                case "Explicit":
                    return CheckExplicitStructure(pattern, root, reporter);

                case "Any":
                    return true;

                case "Denied":
                    if (root.NodesCount != 0)
                    {
                        foreach (var node in root.Nodes)
                            ReportMessage(pattern, node, reporter);

                        return false;
                    }
                    return true;

                case "Collection":
                    return CheckCollection(pattern, root, reporter);
            }
            return false;
        }

        /// <summary>
        /// This is the hook for patterns written as handler:name, and it receives the text after
        /// the prefix. The base version rejects every line, so these patterns work only in a
        /// subclass that overrides it.
        /// </summary>
        protected virtual bool CallHandler(string handler, MetaTextLine root, MetaTextSelectionMode mode, IMetaTextLoggingStream reporter) { return false; }

        /// <summary>
        /// Each child is paired with the first variation whose constraints it meets and is then
        /// checked against that variation's Structure. A child that matches no variation is
        /// reported with the collection pattern's message and skipped.
        /// </summary>
        bool CheckStructuresCollection(MetaTextLine pattern, MetaTextLine variations, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            foreach (var line in root.Nodes)
            {
                MetaTextLine pass = FindVariation(variations, line, reporter);
                if (pass == null)
                {
                    ReportMessage(pattern, line, reporter);
                    continue;
                }

                var structure = pass.QueryNode("Structure");
                Check(structure, line, reporter);
            }
            return true;
        }

        /// <summary>
        /// A missing ItemName or ItemValue means that part is unconstrained, so a variation with
        /// neither accepts any line.
        /// </summary>
        MetaTextLine FindVariation(MetaTextLine variations, MetaTextLine l, IMetaTextLoggingStream reporter)
        {
            foreach (var variation in variations.Nodes)
            {
                var itemName = variation.QueryNode("ItemName");
                var itemValue = variation.QueryNode("ItemValue");

                if (itemName != null && !Match(l, MetaTextSelectionMode.Key, itemName.KeyValue, reporter))
                    continue;
                if (itemValue != null && !Match(l, MetaTextSelectionMode.Value, itemValue.KeyValue, reporter))
                    continue;
                return variation;
            }

            return null;
        }

        bool CheckCollection(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            // ItemVariations takes precedence: when it is present, the pattern's ItemName,
            // ItemValue, Structure and MinCount entries are not read.
            var itemVariations = pattern.QueryNode("ItemVariations");
            if (itemVariations != null)
                return CheckStructuresCollection(pattern, itemVariations, root, reporter);

            var itemName = pattern.QueryNode("ItemName");
            var itemValue = pattern.QueryNode("ItemValue");
            var structure = pattern.QueryNode("Structure");

            foreach (var line in root.Nodes)
            {
                // Mismatches are reported against the ItemName or ItemValue entry itself, so that
                // entry's own Error or Warning supplies the text. The child's Structure is still
                // checked after a mismatch.
                if (itemName != null && !Match(line, MetaTextSelectionMode.Key, itemName.KeyValue, reporter))
                    ReportMessage(itemName, line, reporter);
                if (itemValue != null && !Match(line, MetaTextSelectionMode.Value, itemValue.KeyValue, reporter))
                    ReportMessage(itemValue, line, reporter, MetaTextSelectionMode.Value);
                Check(structure, line, reporter);
            }

            var minCount = pattern.QueryNode("MinCount");
            if (minCount != null)
            {
                int count;
                // A MinCount that does not parse is ignored. For example, MinCount 2 with one
                // child reports on the collection line itself.
                if (int.TryParse(minCount.KeyValue, out count))
                {
                    if (root.Nodes.Count < count)
                    {
                        ReportMessage(minCount, root, reporter);
                    }
                }
            }

            return true;

        }

        /// <summary>
        /// Error takes precedence over Warning. A pattern line with neither entry produces no
        /// message, so its mismatch goes unreported. A QuickFix entry adds the fix that GetQuickFix
        /// builds. The mode is passed on to the stream unchanged and defaults to Key.
        /// </summary>
        void ReportMessage(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter, MetaTextSelectionMode mode = MetaTextSelectionMode.Key)
        {
            var itemError = pattern.QueryNode("Error");
            if (itemError != null)
            {
                var qfix = pattern.QueryNode("QuickFix");
                if (qfix != null)
                {
                    reporter.RegisterMessage(Severity.Error, mode, root, GetErrorText("Error", itemError.KeyValue), GetQuickFix(qfix.KeyValue, root));
                }
                else
                    reporter.RegisterMessage(Severity.Error, mode, root, GetErrorText("Error", itemError.KeyValue));

                return;
            }

            itemError = pattern.QueryNode("Warning");
            if (itemError != null)
            {
                var qfix = pattern.QueryNode("QuickFix");
                if (qfix != null)
                {
                    reporter.RegisterMessage(Severity.Warning, mode, root, GetErrorText("Warning", itemError.KeyValue), GetQuickFix(qfix.KeyValue, root));
                }
                else
                    reporter.RegisterMessage(Severity.Warning, mode, root, GetErrorText("Warning", itemError.KeyValue));
            }

        }

        /// <summary>
        /// Each child of the pattern other than its messages is a rule for one expected child line.
        /// Lines claimed by rules are collected in fired, so no line is claimed twice, and every
        /// line still unclaimed at the end is reported with the Explicit pattern's own message.
        /// </summary>
        bool CheckExplicitStructure(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            var fired = new List<MetaTextLine>();
            foreach (var p in pattern.Nodes)
            {
                // Skips the pattern's own Error, Warning and QuickFix entries, which hold its
                // message rather than a child rule.
                if (p.Key == "Error" || p.Key == "Warning" || p.Key == "QuickFix") continue;

                var r = CheckNode(p, root, fired, reporter);
                if (r != null)
                    fired.Add(r);
            }

            foreach (var l in root.Nodes)
            {
                if (!fired.Contains(l))
                    ReportMessage(pattern, l, reporter);
            }

            return true;
        }

        /// <summary>
        /// Every rule needs a Name entry, because its KeyValue is read with no null check. A
        /// missing line is reported, against the parent, only when the rule's value is Mandatory.
        /// The found line is returned so that the caller marks it as fired.
        /// </summary>
        private MetaTextLine CheckNode(MetaTextLine p, MetaTextLine root, List<MetaTextLine> fired, IMetaTextLoggingStream reporter)
        {
            var name = p.QueryNode("Name");
            var l = Select(root, name.KeyValue, fired);
            if (l == null)
            {
                if (p.KeyValue == "Mandatory")
                    ReportMessage(p, root, reporter);
                return null;
            }

            var value = p.QueryNode("Value");
            if (value != null && !Match(l, MetaTextSelectionMode.Value, value.KeyValue, reporter))
            {
                // The mismatch is reported on the parent line rather than on the matched child,
                // using the Value entry's message.
                ReportMessage(value, root, reporter);
            }

            var marker = p.QueryNode("Marker");
            if (marker != null)
            {
                reporter.RegisterMarker(l.Index, marker.KeyValue);
            }

            var region = p.QueryNode("Region");
            if (region != null)
            {
                reporter.RegisterRegion(l.Index, region.KeyValue);
            }


            var structure = p.QueryNode("Structure");
            if (structure != null)
            {
                Check(structure, l, reporter);
            }

            return l;
        }

        /// <summary>
        /// Tries these in order: the * wildcard, a handler: hook, an exact comparison, the same
        /// comparison with surrounding quotes stripped, and a regex: pattern. Quotes are stripped
        /// before the regex test, so a quoted "regex:a.*" still acts as a regex.
        /// </summary>
        private bool Match(MetaTextLine root, MetaTextSelectionMode mode, string pattern, IMetaTextLoggingStream reporter)
        {
            if (pattern == "*")
                return true;

            if (pattern.StartsWith("handler:"))
                return CallHandler(pattern.Substring(8), root, mode, reporter);

            switch (mode)
            {
                case MetaTextSelectionMode.Key:
                    if (root.Key == pattern)
                        return true;

                    pattern = SimplifyString(pattern);
                    if (root.Key == pattern)
                        return true;

                    if (pattern.StartsWith("regex:"))
                    {
                        return RegexCache.Match(pattern.Substring(6), root.Key);
                    }

                    return false;

                case MetaTextSelectionMode.Value:
                    if (root.KeyValue == pattern)
                        return true;

                    pattern = SimplifyString(pattern);
                    if (root.KeyValue == pattern)
                        return true;

                    if (pattern.StartsWith("regex:"))
                    {
                        return RegexCache.Match(pattern.Substring(6), root.KeyValue);
                    }

                    return false;
            }
            return false;
        }

        /// <summary>
        /// Removes one pair of surrounding double quotes, so "ab" becomes ab. A lone quote both
        /// starts and ends with a quote, and the length check turns it into an empty string.
        /// </summary>
        private static string SimplifyString(string pattern)
        {
            if (pattern.StartsWith("\"") && pattern.EndsWith("\""))
                return pattern.Length > 1 ? pattern.Substring(1, pattern.Length - 2) : "";
            return pattern;
        }

        /// <summary>
        /// Prefers the child that a direct QueryNode lookup of the name returns, unless that child
        /// is already claimed. After that only a regex: name can still match: it takes the first
        /// unclaimed child, in child order, whose key fits.
        /// </summary>
        private static MetaTextLine Select(MetaTextLine root, string pattern, List<MetaTextLine> fired)
        {
            var result = root.QueryNode(pattern);
            if (result != null && !fired.Contains(result))
            {
                return result;
            }

            pattern = SimplifyString(pattern);
            if (pattern.StartsWith("regex:"))
            {
                var regex = RegexCache.QueryExpression(pattern.Substring(6));
                foreach (var node in root.Nodes)
                {
                    if (!fired.Contains(node) && regex.IsMatch(node.Key))
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Brackets the first letter of kind followed by the code, so kind Error with code 12 gives
        /// [E12].
        /// </summary>
        public virtual string GetErrorText(string kind, string code)
        {
            return "[" + kind.Substring(0, 1) + code + "]";
        }

        /// <summary>
        /// The base version returns null, so messages carry no fix unless a subclass overrides
        /// this.
        /// </summary>
        public virtual IQuickFixAction GetQuickFix(string code, MetaTextLine root)
        {
            return null;
        }
    }
}
