/*
 * Chooses the path separator and the executable extension once, at type initialization, depending
 * on whether the runtime reports a Unix-like platform.
 */
using System;

namespace Zalnovel.Platform {
  public static class Os {
    /// <summary>
    /// Both initializers only read IsLinux, so their textual order does not matter.
    /// </summary>
    private static readonly String FSeparator = QuerySeparator();
    private static readonly String FExtension = QueryExecutable();

    private static String QuerySeparator() {
      return IsLinux
        ? "/"
        : "\\";
    }

    public static Boolean IsLinux {
      get {
        var platformId = Environment.OSVersion.Platform;
        // macOS also counts here. 128 is the older Mono Unix value, which has no PlatformID name.
        return platformId == PlatformID.Unix || platformId == PlatformID.MacOSX || (Int32)platformId == 128;
      }
    }

    private static String QueryExecutable() {
      return IsLinux
        ? "a"
        : "exe";
    }

    /// <summary>
    /// The extension has no dot: "a" on Unix-like systems, "exe" otherwise.
    /// </summary>
    public static String Executable => FExtension;
    public static String Separator => FSeparator;
  }
}
