/*
 * Base quick fix holding a name, an icon and its target line; Run does nothing unless a subclass
 * overrides it.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFix : IQuickFixAction
    {
        private string FIcon;
        private string FName;
        private MetaTextLine FLine;

        /// <summary>
        /// Only subclasses can set the icon, so it stays null when none does.
        /// </summary>
        public string Icon
        {
            get { return FIcon; }
            protected set { FIcon = value; }
        }

        public virtual void Run(ITextDocumentController controller)
        {
        }

        /// <summary>
        /// Name and Line are stored through their public setters, and both can be changed again
        /// later through the IQuickFixAction interface.
        /// </summary>
        public QuickFix(string name, MetaTextLine line)
        {
            Name = name;
            Line = line;
        }


        public string Name
        {
            get
            {
                return FName;
            }
            set
            {
                FName = value;
            }
        }

        public MetaTextLine Line
        {
            get
            {
                return FLine;
            }
            set
            {
                FLine = value;
            }
        }
    }
}
