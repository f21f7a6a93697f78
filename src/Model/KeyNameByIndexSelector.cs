/*
 * Selector attributes bind a property to a way of reading its value from a line's children.
 * KeyNameByIndexSelector returns the key of the child at Index and ignores the requested type.
 * When there is no such child, it reports the IsMandatory inspection against the parent, if one is
 * set, and yields null.
 */
using Zalnovel.Meta;

namespace Zalnovel.Model
{
  public class KeyNameByIndexSelector : IMetaTextSelector
  {
    #region Properties

    public int Index { get; set; }

    public Inspection IsMandatory { get; set; }

    #endregion

    #region IMetaTextSelector Members

    public object Select(System.Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
    {
      if (Index < root.Nodes.Count)
        return root.Nodes[Index].Key;

      if (IsMandatory != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
      return null;
    }

    #endregion

    #region Constructor/Destructor

    public KeyNameByIndexSelector(int index, Inspection ismandatory)
    {
      Index = index;
      IsMandatory = ismandatory;
    }

    public KeyNameByIndexSelector(int index)
    {
      Index = index;
    }

    #endregion
  }

  /// <summary>
  /// A null Selector marks the property as skipped by MetaTextStructureSelector.
  /// </summary>
  public class MetaTextSelectAttribute : System.Attribute
  {
    #region Properties

    public IMetaTextSelector Selector { get; set; }

    #endregion

    #region Constructor/Destructor

    public MetaTextSelectAttribute(IMetaTextSelector selector)
    {
      Selector = selector;
    }

    #endregion
  }

  public class KeyNameByIndexSelectorAttribute : MetaTextSelectAttribute
  {
    #region Constructor/Destructor

    /// <summary>
    /// Built without an inspection, so a missing child is never reported through this attribute.
    /// </summary>
    public KeyNameByIndexSelectorAttribute(int index)
      : base(new KeyNameByIndexSelector(index))
    {
    }

    #endregion
  }
}
