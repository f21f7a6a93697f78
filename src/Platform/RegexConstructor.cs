/*
 * Builds one whole-word regex that matches any of the given keys, taken from either a dictionary's
 * key collection or a list; an empty input returns null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalnovel.Platform {
  public static class RegexConstructor {
    public static Regex Create<T>(Dictionary<String, T>.KeyCollection keys) {
      if (keys.Count == 0)
        return null;

      var expression = "";
      expression += "\\b(";

      foreach (var token in keys) {
        // Only spaces become \s and hyphens are escaped, while other characters enter the pattern
        // unchanged; keys "new york" and "x-ray" give \b(new\syork|x\-ray)\b.
        var escaped = token.Replace(" ", "\\s")
                           .Replace("-", "\\-");
        expression += escaped + "|";
      }

      // Removes the trailing '|' left by the loop.
      expression = expression.Substring(0, expression.Length - 1);
      expression += ")\\b";
      return new Regex(expression);
    }

    public static Regex Create(IList<String> keys) {
      if (keys.Count == 0)
        return null;

      var expression = "";
      expression += "\\b(";

      foreach (var token in keys) {
        var escaped = token.Replace(" ", "\\s")
                           .Replace("-", "\\-");
        expression += escaped + "|";
      }

      expression = expression.Substring(0, expression.Length - 1);
      expression += ")\\b";
      return new Regex(expression);
    }
  }
}
