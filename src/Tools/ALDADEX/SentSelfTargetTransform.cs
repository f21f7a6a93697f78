/*
 * Rewrites the Value of a line matching "Send : <Self>" to Raise. <Self> is not an sm- token, so
 * it is compared literally.
 */
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX
{
    class SentSelfTargetTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Send : <Self>");
        }

        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            root.Value = "Raise";
            return true;
        }
    }
}
