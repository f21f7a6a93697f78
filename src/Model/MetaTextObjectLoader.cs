/*
 * Turns a parsed line tree into an object of type T by running the shared structure selector on
 * root.
 */
namespace Zalnovel.Model
{
  public static class MetaTextObjectLoader
  {
    static public T Deserialize<T>(MetaTextLine root, IMetaTextLoggingStream reporter) where T : new()
    {
      return (T)MetaTextStructureSelector.Instance.Select(typeof(T), root, reporter);
    }
  }
}
