/*
 * Splits a path at its first backslash into the first segment and the rest; with no backslash the
 * whole path is the root.
 */
namespace Zalnovel.Parsing
{
    public static class PathString
    {
        public static void Split(string path, out string root, out string relative)
        {
            var i = path.IndexOf('\\');
            if (i > -1) {
                root = path.Substring(0, i);
                relative = path.Substring(i + 1);
            } else {
                root = path;
                relative = string.Empty;
            }
        }
    }
}
