/*
 * Lists the section keywords that Send merging lifts into the outer Send, and names a fixed
 * register for Self.
 */
namespace Zalnovel.Core {
    public static class H {
        public static bool IsKeyword(string p) {
            return p == "Send" || p =="Set" || p == "Store" || p == "Raise" || p == "Receive" || p == "Ignore" || p == "Continue";
        }

        public static class Registers {
            public static string Self { get { return "$Z"; } }
        }
    }
}
