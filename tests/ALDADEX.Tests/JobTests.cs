/*
 * End-to-end tests of the tool's jobs: option checking, handler compilation with and without
 * register assignment, scheme expansion, protocol rewriting, packing through the core, and error
 * reporting. Each test writes sources through Aldadex, runs the tool, and checks stdout, the exit
 * code, or files under Debug/obj. HandlerProject builds the two-state project that three of the
 * tests share.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ALDADEX.Tests
{
    /// <summary>
    /// One test for each job of ../shared/JOBS.md, through the built aldadex.exe.
    /// </summary>
    public class JobTests
    {
        static string HandlerProject()
        {
            // Start sets Count and pings Peer. OnPong takes Ping.Response from Peer. OnQuery
            // answers a Query from any sender (*) with the activator's Value.
            var folder = Aldadex.Folder("hnd");
            Aldadex.Write(folder, "handlers.utx",
                "hnd",
                "  Start : 1",
                "    Set",
                "      <Count> : 0",
                "    Send : <Peer>",
                "      Ping.Request : 1",
                "        Value : <Count>",
                "  OnPong",
                "    Receive",
                "      1 : <Peer>",
                "        Ping.Response : 1",
                "          Set",
                "            <Count> : ?activator.Value",
                "  OnQuery",
                "    Receive",
                "      1 : *",
                "        Query : 1",
                "        Send : <Peer>",
                "          Reply : 1",
                "            Value : ?activator.Value");
            // In Idle, Start runs Start and moves to Wait, while Query runs OnQuery and stays. In
            // Wait, Ping.Response runs OnPong and returns to Idle.
            Aldadex.Write(folder, "hnd.utx",
                "hnd",
                "  States",
                "    Idle",
                "      Transitions",
                "        Start : Wait",
                "          Handler : Start",
                "        Query : Idle",
                "          Handler : OnQuery",
                "    Wait",
                "      Transitions",
                "        Ping.Response : Idle",
                "          Handler : OnPong");
            Aldadex.Write(folder, "module.utx",
                "hnd",
                "  Connections",
                "    Peer",
                "      Type",
                "        Queue",
                "  Properties",
                "    Count : 0");
            return folder;
        }

        [Fact]
        public void CommandLineCheckPrintsUsageWhenAnOptionIsMissing()
        {
            string output;
            // -corepath is left out, so the tool prints [ERROR] and the usage line and exits with
            // 1.
            var code = Aldadex.Start(out output, "-mode", "x", "-inputdir", "in", "-output", "out");
            Assert.Equal(1, code);
            Assert.Contains("[ERROR]", output);
            Assert.Contains("aldadex.exe -mode <mode> -inputdir <inputdir> -output <output> -corepath <corepath>", output);
        }

        [Fact]
        public void HandlerCompilationGivesRegistersAndVerify()
        {
            var folder = HandlerProject();
            string output;
            Assert.Equal(0, Aldadex.Run(folder, out output));
            var handlers = Aldadex.Read(folder, "handlers.utx");
            // By default Peer gets $C and Count gets $D, so no <Peer> remains. A Receive on a
            // named peer becomes Verify with "0 : $C". A Receive on * is dropped, and
            // ?activator.Value in OnQuery goes to $B, which is then stored.
            Assert.DoesNotContain("<Peer>", handlers);
            Assert.DoesNotContain("Receive", handlers);
            Assert.Contains("  OnPong : 67\n    Verify\n      0 : $C\n        Ping.Response : 1\n          Set\n            $D : ?activator.Value\n", handlers);
            Assert.Contains("  Start : 37\n    Set\n      $D : 0\n    Send : $C\n", handlers);
            Assert.Contains("  OnQuery : 21\n    Send : $C\n      Reply : 1\n        Value : $B\n    Store\n      Value : $B\n", handlers);
            var module = Aldadex.Read(folder, "module.utx");
            Assert.Contains("    Peer\n      Type\n        Queue\n      Variable : $C\n", module);
            // Each register is recorded as Variable in module.utx, and Goal : g, taken from the
            // folder layout, follows the properties.
            Assert.Contains("    Count : 0\n      Variable : $D\n  Goal : g\n", module);
            Assert.True(File.Exists(Path.Combine(folder, "Debug", "obj", "hnd.utx")));
        }

        [Fact]
        public void SmallModeGivesRegistersToLocalsOnly()
        {
            var folder = HandlerProject();
            string output;
            // With -native passed twice, <Peer> stays as written and module.utx gets no Variable
            // lines, while the activator value still goes to $B.
            Assert.Equal(0, Aldadex.Run(folder, out output, "-native", "-native"));
            var handlers = Aldadex.Read(folder, "handlers.utx");
            Assert.Contains("Send : <Peer>", handlers);
            Assert.Contains("Value : $B", handlers);
            Assert.DoesNotContain("Variable", Aldadex.Read(folder, "module.utx"));
        }

        [Fact]
        public void SchemeExpansionFillsTemplateInstancesAndRenumbersLinks()
        {
            var folder = Aldadex.Folder("sch");
            Aldadex.Write(folder, "scheme.utx",
                "Main",
                "  Net",
                "    Instances",
                "      A : Pump",
                "        Speed : 5",
                "      B : Sensor",
                "        Links",
                "          A : Feed",
                "            Create : yes",
                "          A.Valve : Drain",
                "    Links",
                "      7 : directed",
                "        From : A",
                "        To : B");
            Aldadex.Write(folder, "Templates/Pump.utx",
                "Template",
                "  Properties",
                "    Speed : 1",
                "  Instances",
                "    Motor : Engine",
                "      Rate : <Speed>",
                "    Valve : Gate",
                "  Links",
                "    1 : directed",
                "      From : Motor",
                "      To : Valve");
            string output;
            Assert.Equal(0, Aldadex.Run(folder, out output));
            var scheme = Aldadex.Read(folder, "scheme.utx");
            // A's Pump template is expanded into prefixed instances A.Motor and A.Valve, and
            // <Speed> takes A's value 5 in place of the template default 1.
            Assert.Contains("      A.Motor : Engine\n        Rate : 5\n      A.Valve : Gate\n", scheme);
            // Links are renumbered with two digits in order. The scheme's own link 7 becomes 01,
            // the template link 02 with prefixed ends, and B's two Links entries 03 and 04.
            Assert.Contains("      01 : directed\n        From : A\n        To : B\n", scheme);
            Assert.Contains("      02 : directed\n        From : A.Motor\n        To : A.Valve\n", scheme);
            // An entry under B's Links becomes a link To the named instance, From B, with its
            // value as Role and extra keys such as Create copied.
            Assert.Contains("      03 : directed\n        To : A\n        From : B\n        Role : Feed\n        Create : yes\n", scheme);
            Assert.Contains("      04 : directed\n        To : A.Valve\n        From : B\n        Role : Drain\n", scheme);
        }

        [Fact]
        public void ProtocolRewritingAddsTheGoal()
        {
            var folder = Aldadex.Folder("proto");
            Aldadex.Write(folder, "module.utx", "proto", "  Properties", "    Counter : 0");
            Aldadex.Write(folder, "types.utx", "Types");
            string output;
            Assert.Equal(0, Aldadex.Run(folder, out output));
            // Without handlers, module.utx only gains "Goal : g", and types.utx still appears in
            // Debug/obj.
            Assert.Equal("proto\n  Properties\n    Counter : 0\n  Goal : g\n", Aldadex.Read(folder, "module.utx"));
            Assert.True(File.Exists(Path.Combine(folder, "Debug", "obj", "types.utx")));
        }

        [Fact]
        public void PackingStartsTheCoreOnTheCompiledFolder()
        {
            var folder = Aldadex.Folder("proto");
            Aldadex.Write(folder, "module.utx", "proto", "  Properties", "    Counter : 0");
            string output;
            Assert.Equal(0, Aldadex.Run(folder, out output));
            Assert.Contains("Packed: module.utx", output);
            // tar -xOf prints ./module.utx from the archive to stdout, so the packed copy can be
            // checked for the Goal line.
            var tar = Process.Start(new ProcessStartInfo("tar", "-xOf " + Aldadex.Output(folder) + " ./module.utx")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var packed = tar.StandardOutput.ReadToEnd();
            tar.WaitForExit();
            Assert.Contains("  Goal : g", packed);

            // /bin/false as the core exits non-zero, and the tool then returns 1.
            var code = Aldadex.Start(out output, "-mode", "x", "-inputdir", "\"" + folder + "\"", "-output", "out.tar", "-corepath", "/bin/false");
            Assert.Equal(1, code);
        }

        [Fact]
        public void ErrorsInAHandlerProjectFailTheConversion()
        {
            var folder = HandlerProject();
            // Ping.Response now names OnPing, which handlers.utx does not define, and OnPong and
            // OnQuery are left unreferenced. The run must report both codes, end with [FATAL] and
            // exit with 1.
            Aldadex.Write(folder, "hnd.utx",
                "hnd",
                "  States",
                "    Idle",
                "      Transitions",
                "        Start : Idle",
                "          Handler : Start",
                "        Ping.Response : Idle",
                "          Handler : OnPing");
            string output;
            Assert.Equal(1, Aldadex.Run(folder, out output));
            Assert.Contains("[ERROR] E0020003", output);
            Assert.Contains("[ERROR] E0020004", output);
            Assert.Contains("[FATAL] Conversion failed.", output);
        }
    }
}
