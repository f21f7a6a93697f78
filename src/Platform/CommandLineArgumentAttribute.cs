/*
 * Marks a property as a command-line value, found either by position or by a named flag; the
 * constructors that take a default make it optional, the others make it mandatory.
 */
using System;

namespace Zalnovel.Platform {
  public class CommandLineArgumentAttribute : Attribute {
    public CommandLineArgumentAttribute(int index, String doc) {
      Ignore = false;
      Documentation = doc;
      IsMandatory = true;
      OptionIndex = index;
    }

    /// <summary>
    /// Named options are matched by OptionName, and the parser ignores OptionIndex once OptionName
    /// is non-empty.
    /// </summary>
    public CommandLineArgumentAttribute(String name, String doc) {
      Ignore = false;
      Documentation = doc;
      IsMandatory = true;
      OptionIndex = 0;
      OptionName = name;
    }

    public CommandLineArgumentAttribute(String name, String doc, String dflt) {
      Ignore = false;
      Documentation = doc;
      IsMandatory = false;
      OptionIndex = 0;
      OptionName = name;
      DefaultValue = dflt;
    }

    public CommandLineArgumentAttribute(int index, String doc, String dflt) {
      Ignore = false;
      Documentation = doc;
      IsMandatory = false;
      OptionIndex = index;
      DefaultValue = dflt;
    }

    /// <summary>
    /// When true, both parsing and the help output skip the property.
    /// </summary>
    public Boolean Ignore { get; set; }
    public String Name { get; set; }
    public String Documentation { get; set; }
    public String OptionName { get; set; }
    public Int32 OptionIndex { get; set; }
    public Boolean IsMandatory { get; set; }
    public String DefaultValue { get; set; }
  }
}
