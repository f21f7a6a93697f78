/*
 * Applies every added rewrite rule to a line and then, recursively, to each of its children, and
 * returns the total number of successful firings in that subtree.
 */
using Zalnovel.Model;
using System.Collections.Generic;


namespace Zalnovel.Ai
{
    public class HierarchicalTransformator
    {
        private readonly List<IStructureTransformationRule> FRules = new List<IStructureTransformationRule>();

        public void AddRule(IStructureTransformationRule rule)
        {
            FRules.Add(rule);
        }


        public int Fire(MetaTextLine root)
        {
            var result = 0;

            foreach (var rule in FRules)
            {
                if (rule.TryFire(root))
                    result++;
            }

            // Children are visited after the node's own rules run, so child lines that a rule has
            // just added get rewritten too.
            foreach (var node in root.Nodes)
            {
                result += Fire(node);
            }

            return result;
        }
    }
}
