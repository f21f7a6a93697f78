/*
 * Quick fix that deletes its target line through the controller, shown with a lamp icon and either
 * a default caption or the one given.
 */
using System;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixDeleteLine : QuickFix
    {
        public QuickFixDeleteLine(MetaTextLine line) : base("Удалить линию", line)
        {
            Icon = @"lamp.png";
        }

        public QuickFixDeleteLine(MetaTextLine line, string caption) : base(caption, line)
        {
            Icon = @"lamp.png";

        }

        /// <summary>
        /// Deletes by the Index stored on the line at the time Run is called.
        /// </summary>
        public override void Run(ITextDocumentController controller)
        {
            controller.DeleteLine(Line.Index);
        }
    }
}
