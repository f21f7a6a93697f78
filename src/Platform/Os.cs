using System;

namespace Zalnovel.Platform {
  public static class Os {
    /// <summary>
    /// Both values are fixed once, when the type initializes.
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
        var platformId = (Int32)Environment.OSVersion.Platform;
        // 4 and 6 are PlatformID.Unix and MacOSX, so macOS also counts here. 128 is the older Mono
        // Unix value.
        return platformId == 4 || platformId == 6 || platformId == 128;
      }
    }

    private static String QueryExecutable() {
      return IsLinux
        ? "a"
        : "exe";
    }

    public static String Executable => Os.FExtension;
    public static String Separator => Os.FSeparator;
  }
}
