/*
 * Rewrites a line matching "Default" so that its Value becomes the parent's next section index
 * followed by " : *", for example 3 : *. It reports success even when the line has no parent.
 */
using Zalnovel.Ai;
using Zalnovel.Model;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.ALDADEX
{
    class RemoveDefaultTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Default");
        }

        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            if (root.Parent != null)
            {
                root.Value = Refactor.QueryNextSectionIndex(root.Parent) + " : *";
            }
            return true;
        }
    }
}
