/*
 * Runs a child process without a window or the shell, blocking until it exits.
 */
using System;
using System.Diagnostics;

namespace Zalnovel.Platform {
  public class BackgroundProcess : Process {
    public BackgroundProcess() {
      StartInfo.CreateNoWindow = true;
      StartInfo.UseShellExecute = false;
    }

    /// <summary>
    /// Returns -1 when Start reports that no process was started.
    /// </summary>
    public Int32 ExecuteAndWait() {
      if (!Start()) {
        return -1;
      }

      WaitForExit();
      return ExitCode;
    }
  }
}
