using System;
using System.Threading;
using System.Windows;

namespace Zalnovel.Platform {
  public static class ThreadSafeClipboard {
    public static void SetText(String text) {
      // Clipboard calls need an STA thread, so they are tried directly only when already on one.
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
      {
        try {
          Clipboard.SetText(text);
          return;
        }
        catch (Exception) {
          /*
           Clipboard could already be locked by something else. If that's the case
           we don't want to kill our calling thread, so in the unlikely event that
           there is contention for the clipboard, the underlying thread will transparently
           switch to the other thread for locking and preserves the calling thread.
          */
        }
      }

      // Used off STA or after a failed attempt. The caller blocks on Join until the STA helper
      // finishes; a clipboard still locked there is given up, as above, not left to end the process.
      var utilityThreadContext = new Thread(() => { try { Clipboard.SetText(text); } catch (Exception) { } });
      utilityThreadContext.SetApartmentState(ApartmentState.STA);
      utilityThreadContext.Start();
      utilityThreadContext.Join();
    }
  }
}
