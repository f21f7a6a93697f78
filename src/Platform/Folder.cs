/*
 * Leaves an empty directory at the path, first deleting any existing one and its contents.
 */
using System;
using System.IO;

namespace Zalnovel.Platform {
  public static class Folder {
    public static void Clear(String temp) {
      if (Directory.Exists(temp)) {
        Directory.Delete(temp, true);
      }

      Directory.CreateDirectory(temp);
    }
  }
}
