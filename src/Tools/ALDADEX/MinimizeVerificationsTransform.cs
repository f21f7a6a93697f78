/*
 * Rewrite rule for a line whose Verify child holds branches 0 and 1. Both branches must have the
 * same value and the same activator key and value. The activator's single parameter must be False
 * in branch 0 and True in branch 1, with the same parameter key in both. When all of this matches,
 * the activator in branch 1 is cleared.
 */
using Zalnovel.Ai;
using Zalnovel.Model;
using System;
using System.Linq;

namespace Zalnovel.Tools.ALDADEX
{
    class MinimizeVerificationsTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            // Within each branch, the activator and the Reaction node are the children left over
            // after Set and Store, and they are paired by position, so the activator must come
            // first. Set and Store are optional, and their children are bound as collections.
            var result = new MetaTextLine(0, "<sm-variable(Handler)>: <sm-*>");
            var mapping = result.AddChildren("Verify", "");
            var from = mapping.AddChildren("0", "<sm-variable(From)>");
            var activator = from.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");

            activator.AddChildren("<sm-variable(Param)>", "False");

            from.AddChildren("<sm-node(Reaction1)>", "<sm-*>");
            from.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(c11)>", "");
            from.AddChildren("<sm-optional-section(Store)>", "<sm-*>").AddChildren("<sm-collection(c12)>", "");

            var from2 = mapping.AddChildren("1", "<sm-variable(From)>");
            var activator2 = from2.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
            activator2.AddChildren("<sm-variable(Param)>", "True");

            from2.AddChildren("<sm-node(Reaction2)>", "<sm-*>");
            from2.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(c21)>", "");
            from2.AddChildren("<sm-optional-section(Store)>", "<sm-*>").AddChildren("<sm-collection(c22)>", "");

            return result;
        }

        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            var cause = match.QueryNamedNode("Reaction2");
            if (cause == null)
                return false;

            var activatorType = match.QueryPropertyValue("Activator");
            // Looks up the activator again by its bound key under the line that holds Reaction2,
            // and clears it only when it has exactly one child.
            var activator = cause.Parent.QueryNode(activatorType);
            if (activator == null)
                return false;

            if (activator.Nodes.Count != 1)
                return false;

            activator.Clear();
            return true;
        }
    }
}
