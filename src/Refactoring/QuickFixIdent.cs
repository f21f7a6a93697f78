/*
 * Quick fix named for correcting indentation; Run keeps the base behaviour, which does nothing.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixIdent : QuickFix
    {
        public QuickFixIdent(MetaTextLine line) : base("Исправить отступ", line)
        {
        }
    }
}
