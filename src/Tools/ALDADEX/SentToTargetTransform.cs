/*
 * Rewrites the Value of a line matching "Send : ?activator.TargetId" to Raise. The pattern has no
 * children, so the line's children are not checked.
 */
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX
{
    class SentToTargetTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Send : ?activator.TargetId");
        }

        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            root.Value = "Raise";
            return true;
        }
    }
}
