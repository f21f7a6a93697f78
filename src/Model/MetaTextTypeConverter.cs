/*
 * Converts value text to the given type: string passes through, and bool, int and any List<> type
 * are parsed; any other type throws InvalidCastException.
 */
using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
  public static class MetaTextTypeConverter
  {
    public static object Convert(Type t, string value)
    {
      switch (Type.GetTypeCode(t))
      {
        case TypeCode.String:
          return value;
        case TypeCode.Boolean:
          // Only the exact text "True" gives true; "true" or "1" give false.
          return value == "True";
        case TypeCode.Int32:
          // Non-numeric text throws FormatException, and text beyond the int range throws
          // OverflowException.
          return int.Parse(value);
        default:
          // Any List<> type gets a List<string>: "a, b,,c" becomes a, b, c with blank items
          // dropped. Text without a comma becomes one trimmed element, even when it is empty.
          if ( t.IsGenericType && t.GetGenericTypeDefinition() == typeof( List< > ) )
          {
            List<string> list = new List<string>();
            if (value.Contains(","))
            {
              var vals = value.Split(',');
              foreach (var val in vals)
                if (!string.IsNullOrEmpty(val.Trim()))
                  list.Add(val.Trim());
            }
            else
              list.Add(value.Trim());

            return list;
          }
          throw new InvalidCastException();
      }
    }
  }
}
