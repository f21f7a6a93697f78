/*
 * Base for quick fixes that rewrite the value part of a meta text line in the editor.
 */
using System;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class MetaTextValueQuickFix : QuickFix
    {
        public MetaTextValueQuickFix(string name, MetaTextLine line) : base(name, line)
        {
        }

        /// <summary>
        /// Replaces the span from the divider up to the first ';' or '|' after it, or up to the end
        /// of the value, with ": " and the new value. Example: divider at 4, value length 10, ';'
        /// at 7 gives the range 4 to 7 on the line's index.
        /// </summary>
        protected void ChangeValueTo(ITextDocumentController controller, MetaTextLine script, string newVal)
        {
            var index = script.Index;
            var divpos = script.DividerPosition;
            var val = script.Value;
            var eov = divpos + 1;
            while (eov < val.Length && val[eov] != ';' && val[eov] != '|') {
                eov++;
            }
            controller.ReplaceText(divpos, eov, index, ": " + newVal);
        }

    }
}
