/*
 * Passes a file copy to LongFile.Copy with true as its third argument.
 */
using System;

namespace Zalnovel.Platform {
  public static class Document {
    public static void Copy(String source, String target) {
      LongFile.Copy(source, target, true);
    }
  }
}
