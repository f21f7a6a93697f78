/*
 * Returns the index of the first character of s that appears in args, or -1.
 */
using System;

namespace Zalnovel.Platform {
  public static class StringExtensions {
    public static Int32 FindFirstOf(this String s, params Char[] args) {
      return s.IndexOfAny(args);
    }
  }
}
