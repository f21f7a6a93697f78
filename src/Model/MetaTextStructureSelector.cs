/*
 * Builds an object of the requested type through its parameterless constructor and fills its
 * public properties from the children of root. A property with exactly one MetaTextSelectAttribute
 * is read through that attribute's selector. Any other property is filled from the child whose key
 * equals its name, compared case-sensitively, and keeps its default when there is no such child.
 */
using System;
using System.Reflection;
using Zalnovel.Meta;

namespace Zalnovel.Model
{
  public class MetaTextStructureSelector : IMetaTextSelector
  {
    private static readonly MetaTextStructureSelector FInstance = new MetaTextStructureSelector();

    #region IMetaTextSelector Members

    public object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
    {
      object r = Activator.CreateInstance(t);
      var pis = t.GetProperties();
      for (int i = 0; i < pis.Length; i++)
      {
        var pi = pis[i];
        var attrs = pi.GetCustomAttributes( typeof( MetaTextSelectAttribute ), false );
        if (attrs.Length == 1)
        {
          var metatextattr = (MetaTextSelectAttribute)attrs[0];
          if (metatextattr.Selector != null)
          {
            var o = metatextattr.Selector.Select(pi.PropertyType, root, reporter);
            pi.SetValue(r, o);
          }
        }
        else
        {
          var mtl = root.QueryNode(pi.Name);
          if (mtl != null)
          {
            // Any other property type gets the value converted to it, as the selectors do.
            if (pi.PropertyType == typeof (MetaTextLine))
              pi.SetValue(r, mtl);
            else
              pi.SetValue(r, MetaTextTypeConverter.Convert(pi.PropertyType, mtl.KeyValue));
          }
        }
      }
      return r;
    }

    #endregion

    #region Properties

    public static MetaTextStructureSelector Instance
    {
      get { return FInstance; }
    }

    #endregion
  }
}
