/*
 * Forwards a file copy to File.Copy, passing the overwrite flag through unchanged.
 */
using System;
using System.IO;

namespace Zalnovel.Platform {
  public static class LongFile {
    public static void Copy(String source, String target, Boolean overwrite) {
      File.Copy(source, target, overwrite);
    }
  }
}
