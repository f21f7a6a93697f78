/*
 * Keeps one Regex per distinct pattern string, building it on first request; Match looks the
 * pattern up or builds it, then tests the data.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalnovel.Meta
{
  public static class RegexCache
  {
    private static Dictionary<string, Regex> FExpressions = new Dictionary<string, Regex>();

    public static Regex QueryExpression(string expr)
    {
      Regex r;
      if (!FExpressions.TryGetValue(expr, out r))
      {
        // An invalid pattern throws here, before anything is cached.
        r = new Regex(expr);
        FExpressions.Add(expr, r);
      }
      return r;
    }

    public static bool Match(string expr, string data)
    {
      Regex r = QueryExpression(expr);
      return r.IsMatch(data);
    }
  }
}
