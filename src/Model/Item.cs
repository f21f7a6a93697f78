namespace Zalnovel.Model
{
  /// <summary>
  /// Abstract item class
  /// </summary>
  public class Item< T > : Entity
  {
    #region Setter/Getters

    /// <summary>
    /// Plain data holder; T is not constrained.
    /// </summary>
    public string Description { get; set; }
    
    public T Value { get; set; }

    #endregion
  }
}
