/*
 * Compiles small handler projects with the built tool and checks the compiled handlers.utx.
 * Project writes three sources: a handler file whose Start handler gets the given body, a state
 * machine whose transition Go in Idle runs Start, and a module with Peer and Logger connections
 * and a Flag property. Compile requires exit code 0 and returns the compiled handlers. Tests may
 * add or overwrite sources between the two calls.
 */
using Xunit;

namespace ALDADEX.Tests
{
    /// <summary>
    /// Handler compilation through the built aldadex.exe: Call, foreach and Self.
    /// </summary>
    public class HandlerCompilationTests
    {
        static string Project(string handler, string module)
        {
            var folder = Aldadex.Folder("hnd");
            // The body follows "Start : 1" directly, so its lines need four spaces. A two-space
            // line starts another handler, as OnB does further down.
            Aldadex.Write(folder, "handlers.utx", "hnd", "  Start : 1", handler);
            Aldadex.Write(folder, "hnd.utx",
                "hnd",
                "  States",
                "    Idle",
                "      Transitions",
                "        Go : Idle",
                "          Handler : Start");
            // The module text is appended to the Connections line itself, so extra connections
            // must begin with a newline.
            Aldadex.Write(folder, "module.utx",
                "hnd",
                "  Connections" + module,
                "    Peer",
                "      Type",
                "        Queue",
                "    Logger",
                "      Type",
                "        Queue",
                "  Properties",
                "    Flag : 0");
            return folder;
        }

        static string Compile(string folder)
        {
            string output;
            Assert.Equal(0, Aldadex.Run(folder, out output));
            return Aldadex.Read(folder, "handlers.utx");
        }

        [Fact]
        public void EverySiblingCallIsExpanded()
        {
            var folder = Project(
                "    Receive\n" +
                "      1 : *\n" +
                "        Go : 1\n" +
                "        Call SetFlag\n" +
                "          Value : 7\n" +
                "        Call Notify\n" +
                "          Target : <Logger>\n" +
                "        Call Remember", "");
            Aldadex.Write(folder, "Templates/SetFlag.utx", "Procedure", "  Value : 1", "Template", "  Set", "    <Flag> : <Value>");
            Aldadex.Write(folder, "Templates/Notify.utx", "Procedure", "  Target : <Peer>", "Template", "  Send : <Target>", "    Note : 1");
            Aldadex.Write(folder, "Templates/Remember.utx", "Procedure", "Template", "  Store", "    Value : <Flag>");
            // Each Call is replaced by its template body with arguments filled in. Value 7
            // overrides the default 1, Target <Logger> overrides <Peer>, and Remember takes none.
            // The Receive wrapper and the Go fact are gone. In this output Logger became $C and
            // Flag became $D.
            Assert.Equal("hnd\n  Start : 53\n    Send : $C\n      Note : 1\n    Set\n      $D : 7\n    Store\n      Value : $D\n", Compile(folder));
        }

        [Fact]
        public void ForeachSplitsAtTheKeywordIn()
        {
            var handlers = Compile(Project(
                "    Try\n" +
                "      1 : foreach (Destination in {<Peer>, <Logger>})\n" +
                "        1 : Send <Destination>\n" +
                "          Hello : 1\n" +
                "    Except\n" +
                "      Raise\n" +
                "        Failed : 1", ""));
            // The loop variable disappears, and Send is emitted once per list item, numbered 0 and
            // 1. The first item, <Peer>, appears as $D and <Logger> as $C.
            Assert.DoesNotContain("Destination", handlers);
            Assert.Contains("    Send\n      0 : $D\n        Hello : 1\n      1 : $C\n        Hello : 1\n", handlers);
        }

        [Fact]
        public void EqualActivatorFactsInOneSectionAreKept()
        {
            // Go and Go.Extra both carry Kind : 5 in the same section. ?activator.Kind still
            // compiles to 5 in the reply.
            Assert.Contains("      Reply : 1\n        Kind : 5\n", Compile(Project(
                "    Receive\n" +
                "      1 : *\n" +
                "        Go : 1\n" +
                "          Kind : 5\n" +
                "        Go.Extra : 1\n" +
                "          Kind : 5\n" +
                "        Send : <Peer>\n" +
                "          Reply : 1\n" +
                "            Kind : ?activator.Kind", "")));
        }

        [Fact]
        public void SourceIdIsStoredPastAHandlerWithADashSection()
        {
            // Start's Receive has a "1 : -" section and a second section on <Peer>. OnB, at
            // two-space indent, is a second handler, and the rewritten hnd.utx routes Query to it.
            var folder = Project(
                "    Receive\n" +
                "      1 : -\n" +
                "        Go : 1\n" +
                "        Send : <Peer>\n" +
                "          Pong : 1\n" +
                "            From : ?activator.SourceId\n" +
                "      2 : <Peer>\n" +
                "        Go.Done : 1\n" +
                "  OnB\n" +
                "    Send : <Peer>\n" +
                "      Hello : 1\n" +
                "    Receive\n" +
                "      1 : <Peer>\n" +
                "        Query : 1\n" +
                "        Send : <Peer>\n" +
                "          Reply : 1\n" +
                "            From : ?activator.SourceId", "");
            Aldadex.Write(folder, "hnd.utx", "hnd", "  States", "    Idle", "      Transitions",
                "        Go : Idle", "          Handler : Start", "        Query : Idle", "          Handler : OnB");
            // ?activator.SourceId in OnB becomes $A, and a Store of SourceId : $A follows the
            // reply.
            Assert.Contains("        From : $A\n    Store\n      SourceId : $A\n", Compile(folder));
        }

        [Fact]
        public void SelfGetsTheFixedRegister()
        {
            // The module argument adds a Self connection. <Self> compiles to $Z, and module.utx
            // records Variable : $Z under Self.
            var folder = Project(
                "    Send : <Peer>\n" +
                "      Subscribe : 1\n" +
                "        ReplyTo : <Self>",
                "\n    Self\n      Type\n        Queue");
            Assert.Contains("        ReplyTo : $Z\n", Compile(folder));
            Assert.Contains("    Self\n      Type\n        Queue\n      Variable : $Z\n", Aldadex.Read(folder, "module.utx"));
        }
    }
}
