namespace Zalnovel.Model
{
  /// <summary>
  /// An entity that has a name (typically a node name in node tree)
  /// </summary>
  public class Entity : IEntity
  {

    #region Properties

    /// <summary>
    /// Name of ths entity
    /// </summary>
    public string Name { get; set; }

    #endregion
  }
}
