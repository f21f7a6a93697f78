/*
 * Declares quick fixes that edit a document through its controller, and factories that build one
 * for a given line.
 */
namespace Zalnovel.Model
{
    public interface IQuickFixAction : IEntity
    {
        string Icon { get; }
        void Run(ITextDocumentController controller);
        MetaTextLine Line { get; set; }
    }

    public interface IQuickFixActionFactory
    {
        IQuickFixAction Create(MetaTextLine root);
    }
}
