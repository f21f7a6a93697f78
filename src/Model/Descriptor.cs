namespace Zalnovel.Model
{
  /// <summary>
  /// Descriptor node for configuration nodes
  /// </summary>
  public class Descriptor : Entity
  {
    #region Properties

    /// <summary>
    /// Plain data holder; no rule is enforced on these values.
    /// </summary>
    public string Goal { get; set; }

    public int Generation { get; set; }

    #endregion
  }
}
