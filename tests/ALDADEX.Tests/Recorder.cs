using System.Collections.Generic;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace ALDADEX.Tests
{
    /// <summary>
    /// A logging stream that keeps every message as "line message", markers and regions as
    /// "marker line text" and "region line text".
    /// </summary>
    class Recorder : IMetaTextLoggingStream
    {
        public readonly List<string> Messages = new List<string>();

        public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix)
        {
            Messages.Add(node.Key + " " + message);
        }

        public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix)
        {
            Messages.Add(line + " " + error.Substring(0, 8));
        }

        public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix)
        {
            Messages.Add(error);
        }

        public void RegisterMarker(int line, string message)
        {
            Messages.Add("marker " + line + " " + message);
        }

        public void RegisterRegion(int line, string message)
        {
            Messages.Add("region " + line + " " + message);
        }
    }
}
