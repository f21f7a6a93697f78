/*
 * Converts between hex text and byte arrays at two digits per byte, and produces uppercase output.
 */
using System;
using System.Text;

namespace Zalnovel.Platform {
  public static class HexString {
    public static Byte[] ToByteArray(String hex) {
      if (hex.Length % 2 == 1) {
        throw new Exception("The binary key cannot have an odd number of digits");
      }

      // Uppercasing lets GetHexVal handle a-f: for "1f", '1' gives 1 and 'F' (70) gives 70-55=15,
      // so the byte is 16+15=31.
      hex = hex.ToUpper();
      var ba = new Byte[hex.Length >> 1];

      for (var i = 0; i < hex.Length >> 1; ++i) {
        ba[i] = (Byte)((GetHexVal(hex[i << 1]) << 4) + GetHexVal(hex[(i << 1) + 1]));
      }

      return ba;
    }

    public static Int32 GetHexVal(Char hex) {
      var val = Convert.ToInt32(hex);
      //For uppercase A-F letters:
      return val - (val < 58 ? 48 : 55);
    }

    public static String FromByteArray(Byte[] ba) {
      // Null input gives an empty string rather than an exception.
      if (ba == null) {
        return "";
      }

      var hex = new StringBuilder(ba.Length * 2);

      foreach (var b in ba) {
        hex.AppendFormat("{0:x2}", b);
      }

      return hex.ToString().ToUpper();
    }
  }
}
