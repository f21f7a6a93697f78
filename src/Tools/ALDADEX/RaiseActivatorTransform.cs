/*
 * Rewrites a line matching "Raise : ?activator" by blanking its value and adding a ?activator
 * child line beneath it.
 */
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX
{
    class RaiseActivatorTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Raise : ?activator");
        }

        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            root.KeyValue = "";
            root.AddChildren("?activator", "");
            return true;
        }
    }
}
