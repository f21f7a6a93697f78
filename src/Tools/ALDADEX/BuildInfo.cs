/*
 * Supplies a fixed build identifier string that Main prints at startup.
 */
namespace Zalnovel.Tools.ALDADEX {
    static class BuildInfo {
        static public string BuildId {
            get { return "20170710092233"; }
        }
    }
}
