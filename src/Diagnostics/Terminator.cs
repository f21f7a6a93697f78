/*
 * A logging stream that discards everything: every member has an empty body, and the quick-fix
 * actions passed to RegisterMessage are ignored too. Callers pass Instance where a stream is
 * required but no diagnostics are wanted.
 */
namespace Zalnovel.Diagnostics
{
  /// <summary>
  /// Terminator class for all IMetaTextLoggingStream interfaces, for requests that don't require any reporting/interpreting
  /// </summary>
  public class Terminator : Zalnovel.Model.IMetaTextLoggingStream
  {
    public void RegisterMessage(Zalnovel.Meta.Severity s, Zalnovel.Model.MetaTextSelectionMode mode, Zalnovel.Model.MetaTextLine node, string message, params Zalnovel.Model.IQuickFixAction[] quickFix)
    {
    }

    public void RegisterMessage(Zalnovel.Meta.Severity s, int line, int start, int stop, string error, params Zalnovel.Model.IQuickFixAction[] quickFix)
    {
    }

    public void RegisterMessage(Zalnovel.Meta.Severity s, string error, params Zalnovel.Model.IQuickFixAction[] quickFix)
    {
    }

    public void RegisterMarker(int line, string message)
    {
    }

    public void RegisterRegion(int line, string message)
    {
    }

    /// <summary>
    /// One shared instance serves all callers because the class holds no state.
    /// </summary>
    private static readonly Zalnovel.Model.IMetaTextLoggingStream FInstance = new Terminator();

    public static Zalnovel.Model.IMetaTextLoggingStream Instance { get { return FInstance; } }
  }
}
