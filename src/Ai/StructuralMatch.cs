/*
 * Matches a pattern tree against a tree of lines and binds placeholders written as <sm-...> tokens
 * into a StructuralMatchResult. Keys and values compare literally except for tokens: <sm-*>
 * accepts anything, <sm-variable(x)> binds or rechecks a string, <sm-node(x)> binds a child line,
 * <sm-collection(x)> binds all children, and <sm-optional-section(x)> matches a child named x if
 * one exists. Bindings are shared across one whole match, so a name used twice must bind the same
 * value both times.
 */
using System.Collections.Generic;
using Zalnovel.Model;
using System;
using System.Linq;

namespace Zalnovel.Ai
{
    public class StructuralMatch
    {
        /// <summary>
        /// Tries the pattern at root only, or with recursive also depth first through the
        /// descendants. It returns the first hit with its own fresh bindings, or null if nothing
        /// matches.
        /// </summary>
        public static StructuralMatchResult Match(MetaTextLine pattern, MetaTextLine root, bool recursive)
        {
            var result = new StructuralMatchResult();
            result.Node = root;
            if (Match(result, pattern, root))
                return result;

            if (recursive)
            {
                foreach (var child in root.Nodes)
                {
                    result = Match(pattern, child, true);
                    if (result != null)
                        return result;
                }
            }

            return null;
        }

        public static bool Match(StructuralMatchResult result, MetaTextLine pattern, MetaTextLine root)
        {
            if (!Match(pattern.Key, root.Key, result))
                return false;

            if (!Match(pattern.KeyValue, root.KeyValue, result))
                return false;
            
            string name;
            // A lone sm-node child needs root to have exactly one child. A lone sm-collection
            // child binds all children of root, even none. Example of name extraction: for
            // <sm-node(Reaction1)>, the length 20 minus the 11 characters of <sm-node()> leaves 9
            // characters after the 9-character prefix, which gives Reaction1.
            if (pattern.NodesCount == 1)
            {
                if (pattern.Nodes[0].Key.StartsWith("<sm-node("))
                {
                    name = pattern.Nodes[0].Key.Substring("<sm-node(".Length, pattern.Nodes[0].Key.Length - "<sm-node()>".Length);
                    return root.Nodes.Count == 1 && Match(pattern.Nodes[0].KeyValue, root.Nodes[0].KeyValue, result) && result.TrySetNode(name, root.Nodes[0]);
                }

                if (pattern.Nodes[0].Key.StartsWith("<sm-collection("))
                {
                    name = pattern.Nodes[0].Key.Substring("<sm-collection(".Length, pattern.Nodes[0].Key.Length - "<sm-collection()>".Length);
                    return result.TrySetCollection(name, root.Nodes);
                }
            }


            var fixeds = new List<MetaTextLine>();
            var variants = new List<MetaTextLine>();

            // A child with a literal key must find a root child with that key and match it fully.
            // An optional section is matched against the child named inside it and skipped when
            // that child is absent. Node and variable placeholders wait in variants, and any other
            // key with no counterpart fails the match.
            foreach (var pattern_child in pattern.Nodes)
            {
                var child = root.QueryNode(pattern_child.Key);
                if (child != null)
                {
                    if (!Match(result, pattern_child, child))
                        return false;
                    fixeds.Add(child);
                }
                else
                {
                    if (pattern_child.Key.StartsWith("<sm-optional-section("))
                    {
                        var childName = pattern_child.Key.Substring("<sm-optional-section(".Length, pattern_child.Key.Length - "<sm-optional-section()>".Length);

                        child = root.QueryNode(childName);

                        if (child != null)
                        {
                            if (!Match(result, pattern_child, child))
                                return false;
                            fixeds.Add(child);
                        }
                    }
                    else if (pattern_child.Key.StartsWith("<sm-node(") || pattern_child.Key.StartsWith("<sm-variable(") || pattern_child.Key.StartsWith("<sm-optional-section("))
                        variants.Add(pattern_child);
                    else
                        return false;
                }
            }

            // The root children not claimed above must equal the placeholders in number and are
            // paired with them by position. For example, two leftover children against
            // <sm-variable(A)> and then <sm-node(R)> make the first child match A's subtree and
            // bind the second as R.
            if (variants.Count > 0)
            {
                var nodes = FilterNodes(root.Nodes, fixeds);
                if (variants.Count != nodes.Count)
                    return false;

                var index = 0;
                foreach (var pattern_child in variants)
                {
                    if (pattern_child.Key.StartsWith("<sm-node("))
                    {
                        name = pattern_child.Key.Substring("<sm-node(".Length, pattern_child.Key.Length - "<sm-node()>".Length);
                        if (!Match(pattern_child.KeyValue, nodes[index].KeyValue, result) || !result.TrySetNode(name, nodes[index]))
                            return false;

                        index++;
                    }
                    else if (pattern_child.Key.StartsWith("<sm-variable("))
                    {
                        // A variable placeholder is matched as a whole subtree, so its key binds
                        // the child's key and its own children are checked as well.
                        if (!Match(result, pattern_child, nodes[index]))
                            return false;

                        index++;
                    }
                    else
                        return false;
                }
                return true;
            }

            return true;
        }

        private static List<MetaTextLine> FilterNodes(IEnumerable<MetaTextLine> l, ICollection<MetaTextLine> toRemove)
        {
            var result = new List<MetaTextLine>();
            foreach (var item in l)
                if (!toRemove.Contains(item))
                    result.Add(item);
            return result;
        }

        /// <summary>
        /// Compares a single key or value. An optional-section token matches only the name written
        /// inside it, which is how a child found by that name passes the key check.
        /// </summary>
        static bool Match(string p1, string p2, StructuralMatchResult result)
        {
            if (p1 == p2)
                return true;

            if (p1 == "<sm-*>")
                return true;

            if (p1.StartsWith("<sm-variable("))
            {
                var name = p1.Substring("<sm-variable(".Length, p1.Length - "<sm-variable()>".Length);
                return result.TrySetVariable(name, p2);
            }

            if (p1.StartsWith("<sm-optional-section("))
            {
                var name = p1.Substring("<sm-optional-section(".Length, p1.Length - "<sm-optional-section()>".Length);
                return name == p2;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the bindings of one match. Each TrySet method stores the first binding and afterwards
    /// accepts only an equal one: strings by value, collections element by element, and nodes by
    /// reference. The query methods index the dictionaries directly, so a name that was never bound
    /// throws KeyNotFoundException.
    /// </summary>
    public class StructuralMatchResult
    {
        public MetaTextLine Node { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public Dictionary<string, IList<MetaTextLine>> Collections { get; set; }
        public Dictionary<string, MetaTextLine> NamedNodes { get; set; }

        public StructuralMatchResult()
        {
            Parameters = new Dictionary<string, string>();
            Collections = new Dictionary<string, IList<MetaTextLine>>();
            NamedNodes = new Dictionary<string, MetaTextLine>();
        }

        internal bool TrySetVariable(string variable, string value)
        {
            string result;
            if (Parameters.TryGetValue(variable, out result))
                return result == value;

            Parameters.Add(variable, value);
            return true;
        }

        internal bool TrySetCollection(string variable, IList<MetaTextLine> value)
        {
            IList<MetaTextLine> result;
            if (Collections.TryGetValue(variable, out result))
                return result.SequenceEqual(value);

            Collections.Add(variable, value);
            return true;
        }

        public string QueryPropertyValue(string p)
        {
            return Parameters[p];
        }

        internal bool TrySetNode(string variable, MetaTextLine value)
        {
            MetaTextLine result;
            if (NamedNodes.TryGetValue(variable, out result))
                return object.ReferenceEquals(result, value);

            NamedNodes.Add(variable, value);
            return true;
        }

        public MetaTextLine QueryNamedNode(string p)
        {
            return NamedNodes[p];
        }
    }
}
