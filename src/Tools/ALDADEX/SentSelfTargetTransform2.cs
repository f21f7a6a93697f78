using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX
{
    /// <summary>
    /// Turns a "Send : $Z" line into a Raise line; "$Z" is compared as literal text by the matcher.
    /// </summary>
    class SentSelfTargetTransform2 : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            var result = new MetaTextLine(0, "Send : $Z");
            return result;
        }

        /// <summary>
        /// Only the key changes, so the value stays as it was.
        /// </summary>
        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            root.Value = "Raise";
            return true;
        }
    }
}
