/*
 * Writes diagnostics to the console as lines that start with FileName, through the shared
 * Instance. Warnings print as "warning", errors and fatal messages both as "error", and
 * suggestions as "style". Regular and Debug messages, markers, regions and quick-fix actions are
 * dropped. The three RegisterMessage overloads differ only in the location they show: none, the
 * given line number, or the Index of the given node. FileName is shared by every caller of
 * Instance, so it must be set before the messages for a file arrive.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Diagnostics
{
  public class ConsoleLoggingStream : IMetaTextLoggingStream
  {
    private static readonly ConsoleLoggingStream FReporter = new ConsoleLoggingStream();
    
    /// <summary>
    /// Printed as it stands; a null name leaves the line starting with the separator text.
    /// </summary>
    public string FileName { get; set; }

    public static ConsoleLoggingStream Instance
    {
      get { return FReporter; }
    }

    #region IMetaTextLoggingStream Members

    public void RegisterMarker(int line, string message)
    {
    }

    public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix)
    {
      switch (s)
      {
        case Severity.Regular:
          break;
        case Severity.Warning:
          System.Console.WriteLine(FileName + ": warning " + error);
          break;
        case Severity.Error:
          System.Console.WriteLine(FileName + ": error " + error);
          break;
        case Severity.Fatal:
          System.Console.WriteLine(FileName + ": error " + error);
          break;
        case Severity.Debug:
          break;
        case Severity.Suggestion:
          System.Console.WriteLine(FileName + ": style " + error);
          break;
      }
    }

    public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix)
    {
      switch (s)
      {
        case Severity.Regular:
          break;
        case Severity.Warning:
          System.Console.WriteLine(FileName + " (" + line + "): warning " + error);
          break;
        case Severity.Error:
          System.Console.WriteLine(FileName + " (" + line + "): error " + error);
          break;
        case Severity.Fatal:
          System.Console.WriteLine(FileName + " (" + line + "): error " + error);
          break;
        case Severity.Debug:
          break;
        case Severity.Suggestion:
          System.Console.WriteLine(FileName + " (" + line + "): style " + error);
          break;
      }
    }

    public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix)
    {
      // node must not be null; its Index, the order number in its parent's list, is shown where
      // the other overload shows a line number.
      switch (s)
      {
        case Severity.Regular:
          break;
        case Severity.Warning:
          System.Console.WriteLine(FileName + " (" + node.Index + "): warning " + message);
          break;
        case Severity.Error:
          System.Console.WriteLine(FileName + " (" + node.Index + "): error " + message);
          break;
        case Severity.Fatal:
          System.Console.WriteLine(FileName + " (" + node.Index + "): error " + message);
          break;
        case Severity.Debug:
          break;
        case Severity.Suggestion:
          System.Console.WriteLine(FileName + " (" + node.Index + "): style " + message);
          break;
      }
    }

    public void RegisterRegion(int line, string message)
    {
    }
    #endregion
  }
}
