/*
 * Reads the value part of the child at Index and converts it to the property type with
 * MetaTextTypeConverter, which can throw for text that does not fit that type. A missing child is
 * reported through IsMandatory, if set, and yields null.
 */
using Zalnovel.Meta;
using System;

namespace Zalnovel.Model
{
  public class KeyValueByIndexSelector : IMetaTextSelector
  {
    #region Properties

    public int Index { get; set; }

    public Inspection IsMandatory { get; set; }

    #endregion

    #region IMetaTextSelector Members

    public object Select(System.Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
    {
      if (Index < root.Nodes.Count)
        return MetaTextTypeConverter.Convert(t, root.Nodes[Index].KeyValue);

      if (IsMandatory != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
      return null;
    }

    #endregion

    #region Constructor/Destructor

    public KeyValueByIndexSelector(int index, Inspection ismandatory)
    {
      Index = index;
      IsMandatory = ismandatory;
    }

    public KeyValueByIndexSelector(int index)
    {
      Index = index;
    }

    #endregion
  }

  public class KeyValueByIndexSelectorAttribute : MetaTextSelectAttribute
  {
    #region Constructor/Destructor

    public KeyValueByIndexSelectorAttribute(int index)
      : base(new KeyValueByIndexSelector(index))
    {
    }

    #endregion
  }


  public class MetaTextIgnoreAttribute : MetaTextSelectAttribute
  {
    /// <summary>
    /// The null selector makes MetaTextStructureSelector leave the property untouched and also
    /// stops it from looking the property up by name.
    /// </summary>
    public MetaTextIgnoreAttribute() : base(null)
    {
    }
  }
}
