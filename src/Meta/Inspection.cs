/*
 * Pairs a severity with message text to report through a logging stream.
 */
namespace Zalnovel.Meta
{
  public class Inspection
  {
    #region Properties

    public Severity Severity { get; set; }

    public string Error { get; set; }

    #endregion
  }
}
