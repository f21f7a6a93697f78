/*
 * Base for rewrite rules. It builds the subclass's pattern once and caches it, matches that
 * pattern against the given line but not its descendants, and passes the bindings to Fire, whose
 * result it returns. Subclasses must override GetPattern.
 */
using Zalnovel.Model;

namespace Zalnovel.Ai
{
    public class StructureTransformationRule : IStructureTransformationRule
    {
        MetaTextLine FPattern;

        public virtual MetaTextLine GetPattern() { return null; }
        public virtual bool Fire(MetaTextLine root, StructuralMatchResult match) { return false; }

        public bool TryFire(MetaTextLine root)
        {
            if (FPattern == null)
                FPattern = GetPattern();

            var match = StructuralMatch.Match(FPattern, root, false);
            if (match != null)
                return Fire(root, match);

            return false;
        }
    }
}
