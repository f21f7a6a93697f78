/*
 * Fills a new T from command-line strings by reflecting over its public properties, and prints a
 * usage text for the same type. A property with a CommandLineArgumentAttribute is resolved by
 * position or by named flag according to that attribute, while a property without one is a
 * mandatory flag named after the property. Parsing and documentation apply the same attribute
 * rules independently and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalnovel.Platform {
  public class CommandLineArgumentsParser {
    /// <summary>
    /// A named flag takes precedence over OptionIndex: the value is the argument after the first
    /// exact match, or "" when the flag is last, which still counts as found. A missing optional
    /// value yields DefaultValue; a missing mandatory one yields "" and false.
    /// </summary>
    private static Boolean RecognizeOption(CommandLineArgumentAttribute attribute,
                                           IReadOnlyList<String> args,
                                           out String value) {
      if (!String.IsNullOrEmpty(attribute.OptionName)) {
        for (var i = 0; i < args.Count; i++)
          if (args[i] == attribute.OptionName) {
            value = i + 1 < args.Count ? args[i + 1] : "";
            return true;
          }

        if (!attribute.IsMandatory) {
          value = attribute.DefaultValue;
          return true;
        }

        value = "";
        return false;
      }

      // The index counts every argument, including flags and their values: for -o out in.txt,
      // index 0 is "-o", not "in.txt".
      if (attribute.OptionIndex < args.Count) {
        value = args[attribute.OptionIndex];
        return true;
      }

      if (!attribute.IsMandatory) {
        value = attribute.DefaultValue;
        return true;
      }

      value = "";
      return false;
    }

    /// <summary>
    /// Used for unattributed properties, where the property name is the flag; a missing flag always
    /// fails.
    /// </summary>
    private static Boolean RecognizeOption(String option, IReadOnlyList<String> args, out String value) {
      for (var i = 0; i < args.Count; i++)
        if (args[i] == option) {
          value = i + 1 < args.Count ? args[i + 1] : "";
          return true;
        }

      value = "";
      return false;
    }

    public static T ParseArguments<T>(String[] args) where T : new() {
      // For a reference type default(T) is null, so a new T is created to receive the values.
      var result = default(T) != null ? default(T) : new T();
      var type = typeof(T);
      var properties = type.GetProperties();

      foreach (var property in properties) {
        var attribs = property.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);

        if (attribs.Length == 1) {
          var attribute = (CommandLineArgumentAttribute)attribs[0];

          if (!attribute.Ignore) {
            // One unresolved mandatory value aborts the parse and discards the values already set,
            // so the caller gets default(T).
            if (!RecognizeOption(attribute, args, out var value))
              return default(T);
            // Values are stored as strings, so each mapped property must accept a String or
            // SetValue throws.
            property.SetValue(result, value);
          }
        }
        else {
          if (!RecognizeOption(property.Name, args, out var value))
            return default(T);
          property.SetValue(result, value);
        }
      }

      return result;
    }

    /// <summary>
    /// Indents by two spaces and pads to width, leaving longer text uncut; with width 6,
    /// "&lt;in&gt;" becomes two spaces, "&lt;in&gt;" and two more spaces.
    /// </summary>
    private static String PrettyPrint(String propname, Int32 width) {
      return propname.Length < width ? "  " + propname.PadRight(width, ' ') : "  " + propname;
    }

    /// <summary>
    /// Optional entries get a second line showing DefaultValue, aligned by padding an empty label;
    /// named options are labelled from OptionName without its leading dash.
    /// </summary>
    private static void PrintConsoleOption(String propname, Int32 width, CommandLineArgumentAttribute attribute) {
      if (String.IsNullOrEmpty(attribute.OptionName)) {
        if (attribute.IsMandatory) {
          Console.WriteLine($"{PrettyPrint("<" + propname + ">", width)} - {attribute.Documentation}");
        }
        else {
          Console.WriteLine($"{PrettyPrint("<" + propname + ">", width)} - опциональная настройка, {attribute.Documentation}");
          Console.WriteLine($"{PrettyPrint("", width)}   значение по-умолчанию:{attribute.DefaultValue}");
        }

        return;
      }

      if (attribute.IsMandatory) {
        Console.WriteLine($"{PrettyPrint("<" + MakeValueName(attribute.OptionName) + ">", width)} - обязательная настройка, {attribute.Documentation}");
      }
      else {
        Console.WriteLine($"{PrettyPrint("<" + MakeValueName(attribute.OptionName) + ">", width)} - опциональная настройка, {attribute.Documentation}");
        Console.WriteLine($"{PrettyPrint("", width)}   значение по-умолчанию:{attribute.DefaultValue}");
      }
    }

    private static void PrintConsoleOption(String propname, Int32 width) {
      Console.WriteLine($"{PrettyPrint("<" + propname + ">", width)} - обязательная настройка, ");
    }

    /// <summary>
    /// Builds the usage-line token, "&lt;Input&gt;" for a positional value or "-o &lt;o&gt;" for a
    /// named one, and wraps it in brackets when optional.
    /// </summary>
    private static String MakeOptionName(String propname, CommandLineArgumentAttribute attribute) {
      if (String.IsNullOrEmpty(attribute.OptionName)) {
        return attribute.IsMandatory ? $"<{propname}>" : $"[<{propname}>]";
      }

      return attribute.IsMandatory ? $"{attribute.OptionName} <{MakeValueName(attribute.OptionName)}>" : $"[{attribute.OptionName} <{MakeValueName(attribute.OptionName)}>]";
    }

    /// <summary>
    /// Strips only one leading dash, so "--out" becomes "-out".
    /// </summary>
    private static String MakeValueName(String p) {
      return p.StartsWith("-") ? p.Substring(1) : p;
    }

    /// <summary>
    /// Prints a usage line, then the mandatory entries in reflection order, then the optional ones,
    /// all padded to one width.
    /// </summary>
    public static void PrintDocumentation<T>(String program) {
      var type = typeof(T);
      Console.WriteLine("Использование:");
      var output = "";
      var wid = 0;
      var properties = type.GetProperties();

      foreach (var property in properties) {
        var attribs = property.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);

        if (attribs.Length == 1) {
          var attribute = (CommandLineArgumentAttribute)attribs[0];

          if (!attribute.Ignore) {
            output += " ";
            output += MakeOptionName(property.Name, attribute);

            // The width is the longest property name plus 2 for the angle brackets, and it comes
            // from property names even for named options.
            if (wid < property.Name.Length + 2)
              wid = property.Name.Length + 2;
          }
        }
        else {
          output += " " + property.Name + " <" + property.Name + ">";
          if (wid < property.Name.Length + 2)
            wid = property.Name.Length + 2;
        }
      }

      Console.WriteLine(program + output);
      Console.WriteLine("Где:");

      properties = type.GetProperties();

      foreach (var property in properties) {
        var attribs = property.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);

        if (attribs.Length == 1) {
          var attribute = (CommandLineArgumentAttribute)attribs[0];

          if (!attribute.Ignore) {
            if (attribute.IsMandatory) {
              PrintConsoleOption(property.Name, wid, attribute);
            }
          }
        }
        else {
          // Unattributed properties are listed only here, among the mandatory entries.
          PrintConsoleOption(property.Name, wid);
        }
      }

      properties = type.GetProperties();

      foreach (var property in properties) {
        var attribs = property.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);

        if (attribs.Length == 1) {
          var attribute = (CommandLineArgumentAttribute)attribs[0];

          if (!attribute.Ignore) {
            if (!attribute.IsMandatory) {
              PrintConsoleOption(property.Name, wid, attribute);
            }
          }
        }
      }
    }
  }
}
