/*
 * Applies each added rule once to the given line without descending into its children, and counts
 * the rules that report a successful firing.
 */
using Zalnovel.Model;
using System.Collections.Generic;


namespace Zalnovel.Ai
{
    public class Transformator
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
            return result;
        }

        /// <summary>
        /// Adds up those counts over a sequence of lines, handling each line on its own.
        /// </summary>
        public int Fire(IEnumerable<MetaTextLine> nodes)
        {
            var result = 0;
            foreach (var node in nodes)
                result += Fire(node);

            return result;
        }
    }
}
