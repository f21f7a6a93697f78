/*
 * Switches console output to UTF-8 and asks the Windows console, through kernel32, to use a
 * TrueType font with the given face name. The nested structs mirror the native COORD and
 * CONSOLE_FONT_INFO_EX layouts, so one can be passed by reference to SetCurrentConsoleFontEx. Only
 * EntryPointNotFoundException is caught.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalnovel.Platform {
  public static class ConsoleExtensions {
    [StructLayout(LayoutKind.Sequential)]
    internal struct COORD {
      internal Int16 X;
      internal Int16 Y;

      internal COORD(Int16 x, Int16 y) {
        X = x;
        Y = y;
      }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct CONSOLE_FONT_INFO_EX {
      internal UInt32 cbSize;
      internal UInt32 nFont;
      internal COORD dwFontSize;
      internal Int32 FontFamily;
      internal Int32 FontWeight;
      /// <summary>
      /// An inline buffer of LF_FACESIZE chars, which is why the struct is unsafe.
      /// </summary>
      internal fixed Char FaceName[LF_FACESIZE];
    }

    private static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Boolean SetCurrentConsoleFontEx(IntPtr consoleOutput, Boolean maximumWindow, ref CONSOLE_FONT_INFO_EX consoleCurrentFontEx);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(Int32 dwType);

    private const Int32 STD_OUTPUT_HANDLE = -11;
    private const Int32 TMPF_TRUETYPE = 4;
    private const Int32 LF_FACESIZE = 32;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Int32 SetConsoleFont(IntPtr hOut, UInt32 dwFontNum);

    public static unsafe void SetConsoleFont(String fontName = "Lucida Console") {
      try {
        // This is set before the handle check, so the encoding changes even if the font does not.
        Console.OutputEncoding = Encoding.UTF8;
        var consoleOutputHandle = GetStdHandle(STD_OUTPUT_HANDLE);

        if (consoleOutputHandle != INVALID_HANDLE_VALUE) {
          var fixedElement = new CONSOLE_FONT_INFO_EX();
          // The native API reads cbSize to learn the structure size, so both structs set it.
          fixedElement.cbSize = (UInt32)Marshal.SizeOf(fixedElement);

          var before = new CONSOLE_FONT_INFO_EX();
          before.cbSize = (UInt32)Marshal.SizeOf(before);
          before.FontFamily = TMPF_TRUETYPE;
          IntPtr facePtr = new IntPtr(before.FaceName);
          // The struct starts zeroed, so a name shorter than LF_FACESIZE stays null-terminated.
          Marshal.Copy(fontName.ToCharArray(), 0, facePtr, fontName.Length);

          // fixedElement is never filled from the console, so the size and weight copied here are
          // zero.
          before.dwFontSize = new COORD(fixedElement.dwFontSize.X, fixedElement.dwFontSize.Y);
          before.FontWeight = fixedElement.FontWeight;

          SetCurrentConsoleFontEx(consoleOutputHandle, false, ref before);
        }
      }
      catch (EntryPointNotFoundException) {
      }
    }
  }
}
