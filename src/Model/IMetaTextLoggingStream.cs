/*
 * Declares how diagnostics about meta text are reported. A message can point at a node, at an
 * explicit line span, or at nothing, and it may carry quick fixes the user can run. Markers and
 * regions are attached to a line number.
 */
using Zalnovel.Meta;

namespace Zalnovel.Model
{
    /// <summary>
    /// Chooses which part of the node a node-based message highlights.
    /// </summary>
    public enum MetaTextSelectionMode
    {
        Key,
        Value,
        AllText,
        Ident,
    }


    /// <summary>
    /// Протоколирует состояние системы
    /// </summary>
    public interface IMetaTextLoggingStream
    {
        void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message,params IQuickFixAction[] quickFix);
        void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix);
        void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix);
        void RegisterMarker(int line, string message);
        void RegisterRegion(int line, string message);
    }
}
