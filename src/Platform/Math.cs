/*
 * Parity and digit-only checks on plain integers and strings.
 */
using System;

namespace Zalnovel.Platform {
  public static class Math {
    public static Boolean IsOdd(Int32 value) {
      return !(value % 2 == 0);
    }

    /// <summary>
    /// Accepts ASCII digits only, with no sign or decimal point; an empty string returns true.
    /// </summary>
    public static Boolean IsNumber(String s) {
      var len = s.Length;

      for (var i = 0; i < len; i++) {
        var c = s[i];
        if (c < '0' || c > '9')
          return false;
      }

      return true;
    }
  }
}
