/*
 * Reports an Inspection's severity and text through a logging stream, either against one line or
 * once for each direct child of a line, with the child's key selected.
 */
using Zalnovel.Meta;

namespace Zalnovel.Model
{
  public static class DiagnosticsExtensions
  {
    public static void RegisterMessage(this IMetaTextLoggingStream reporter, MetaTextSelectionMode mode, MetaTextLine l, Inspection inspection)
    {
      reporter.RegisterMessage(inspection.Severity, mode, l, inspection.Error);
    }

    public static void RegisterErrorOnAllChildNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, Inspection inspection)
    {
      foreach (var child in l.Nodes)
        reporter.RegisterMessage(inspection.Severity, MetaTextSelectionMode.Key, child, inspection.Error);
    }
  }
}
