/*
 * Holds settings for one kind of delimited token: the opening and closing strings, a mask token,
 * whether it may stack, and a priority.
 */
using System;

namespace Zalnovel.Parsing {
  public class TokenBundle {
    /// <summary>
    /// The second argument is the mask token; the opening string also serves as the closing token.
    /// </summary>
    public TokenBundle(String opening, String mask, Boolean stackAllowed = false, Int32 priority = 0) {
      OpeningToken = opening;
      ClosingToken = opening;
      MaskToken = mask;
      StackAllowed = stackAllowed;
      Priority = priority;
    }

    public TokenBundle(String openingtoken, String closingtoken, String masktoken, Boolean stackallowed = false, Int32 priority = 0) {
      OpeningToken = openingtoken;
      ClosingToken = closingtoken;
      MaskToken = masktoken;
      StackAllowed = stackallowed;
      Priority = priority;
    }

    /// <summary>
    /// One shared instance for double-quoted text, with backslash as mask and priority 10; because
    /// the properties have setters, a change made through it affects every caller.
    /// </summary>
    private static readonly TokenBundle FStringBundle = new TokenBundle("\"", "\\", false, 10);

    public String OpeningToken { get; set; }
    public String ClosingToken { get; set; }
    public String MaskToken { get; set; }
    public Boolean StackAllowed { get; set; }
    public Int32 Priority { get; set; }

    public static TokenBundle StringBundle => FStringBundle;
  }
}
