using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX
{
    /// <summary>
    /// Turns a Send to the Self register ("Send : $Z") into a Raise line; "$Z" is compared as
    /// literal text by the matcher.
    /// </summary>
    class SentSelfRegisterTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Send : " + H.Registers.Self);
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
