/*
 * Rewrites a line matching "Raise : ?event" by blanking its value and adding a ?event child line
 * beneath it.
 */
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX
{
    class RaiseEventTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Raise : ?event");
        }

        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            root.KeyValue = "";
            root.AddChildren("?event", "");
            return true;
        }
    }
}
