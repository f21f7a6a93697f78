/*
 * Tests DSL templates loaded from files and a few model helpers. A template decides whether it
 * applies to a handler line given a map from variable names to type lists. Transform then rewrites
 * the handler tree in place, and each test compares the serialized handler. Further tests cover
 * the quoted string-list builder, the format check that reads a line's parameter, activator and
 * timeout, and the MetaText predicates.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace ALDADEX.Tests
{
    public class CoreTests
    {
        static DslTemplate Dsl(string text)
        {
            // Load takes a path, so the template text goes to a new temp file, which is left
            // behind.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return DslTemplate.Load(file);
        }

        static MetaTextLine Handler(string body)
        {
            // Prepends "Start : 1" so that body lines indented by two spaces become its children.
            // The expected strings begin with the same header.
            return MetaTextParser.Parse("Start : 1\n" + body, new Recorder()).QueryNode("Start");
        }

        [Fact]
        public void ClosureTemplateTakesItsArgumentsFromTheFormat()
        {
            var dsl = Dsl("DSL : Repeat *\n  Body : closure\nFormat : <Count> times\nTemplate\n  Send : <Timer>\n" +
                          "    Timer.Repeat : 1\n      Times : <Count>\n    Receive\n      1 : <Timer>\n        [[Body]]\n");
            // The line "Repeat 3 times" has DslString Repeat, and the Format "<Count> times" binds
            // Count to 3. The Body child supplies the closure that replaces [[Body]].
            var handler = Handler("  Repeat 3 times\n    Body\n      Raise\n        Tick : 1\n");
            var types = new Dictionary<string, List<string>>();
            Assert.Equal("Repeat", dsl.DslString);
            // An empty type map is enough because this template has no Where clause.
            Assert.True(dsl.IsApplicable(handler.Nodes[0], types));
            // Transform returns false here. It returns true only in the [[Next]] test, where it
            // takes in the following line.
            Assert.False(dsl.Transform(handler.Nodes[0], null));
            Assert.Equal("Start : 1\n  Send : <Timer>\n    Timer.Repeat : 1\n      Times : 3\n    Receive\n      1 : <Timer>\n        Raise\n          Tick : 1\n",
                handler.Serialize().Replace("\r", ""));
        }

        [Fact]
        public void MethodTemplateChecksTheObjectType()
        {
            var dsl = Dsl("DSL : Push $ ...\nWhere : $ is Queue\nTemplate\n  Send : $\n    Queue.Push : 1\n      Data : ...\n");
            var handler = Handler("  Push Peer 42\n");
            // The $ word Peer is looked up as <Peer> in the type map. Timer fails "$ is Queue" and
            // Queue passes.
            Assert.False(dsl.IsApplicable(handler.Nodes[0], new Dictionary<string, List<string>> { { "<Peer>", new List<string> { "Timer" } } }));
            Assert.True(dsl.IsApplicable(handler.Nodes[0], new Dictionary<string, List<string>> { { "<Peer>", new List<string> { "Queue" } } }));
            dsl.Transform(handler.Nodes[0], null);
            // $ became <Peer>, and "..." took the rest of the line, 42.
            Assert.Equal("Start : 1\n  Send : <Peer>\n    Queue.Push : 1\n      Data : 42\n", handler.Serialize().Replace("\r", ""));
        }

        [Fact]
        public void NextTemplateAbsorbsTheFollowingLines()
        {
            var dsl = Dsl("DSL : WaitFor ...\nTemplate\n  Send : <Timer>\n    Timer.Start : 1\n      Period : ...\n" +
                          "    Receive\n      1 : <Timer>\n        [[Next]]\n");
            var handler = Handler("  WaitFor 100\n  Raise\n    Tick : 1\n");
            // The sibling Raise line passed as the second argument is moved into [[Next]] under
            // Receive. It no longer appears at its old place in the output.
            Assert.True(dsl.Transform(handler.Nodes[0], handler.Nodes[1]));
            Assert.Equal("Start : 1\n  Send : <Timer>\n    Timer.Start : 1\n      Period : 100\n    Receive\n      1 : <Timer>\n        Raise\n          Tick : 1\n",
                handler.Serialize().Replace("\r", ""));
        }

        [Fact]
        public void OperatorAndLeadingMarkerPatternsApply()
        {
            var types = new Dictionary<string, List<string>>();
            var increment = Dsl("DSL : @++\nTemplate\n  Set\n    @ : <add:@,1>\n");
            var handler = Handler("  <Count>++\n");
            // The @ in "@++" matches <Count>, which then replaces every @, including the one
            // inside the <add:...> lambda.
            Assert.True(increment.IsApplicable(handler.Nodes[0], types));
            increment.Transform(handler.Nodes[0], null);
            Assert.Equal("Start : 1\n  Set\n    <Count> : <add:<Count>,1>\n", handler.Serialize().Replace("\r", ""));

            var clear = Dsl("DSL : $.Clear\nTemplate\n  Send : $\n    Queue.Clear : 1\n");
            handler = Handler("  Peer.Clear\n");
            // "$.Clear" matches Peer.Clear, and $ is written back as <Peer>.
            Assert.True(clear.IsApplicable(handler.Nodes[0], types));
            clear.Transform(handler.Nodes[0], null);
            Assert.Equal("Start : 1\n  Send : <Peer>\n    Queue.Clear : 1\n", handler.Serialize().Replace("\r", ""));
        }

        [Fact]
        public void SectionTheLineLeavesOutInjectsNothing()
        {
            var dsl = Dsl("DSL : Notify ...\n  Extra : section\nTemplate\n  Send : <Logger>\n    Note : 1\n      Text : ...\n      [[Extra]]\n");
            var handler = Handler("  Notify hi\n");
            // The handler line has no Extra child, so [[Extra]] leaves no line behind.
            dsl.Transform(handler.Nodes[0], null);
            Assert.Equal("Start : 1\n  Send : <Logger>\n    Note : 1\n      Text : hi\n", handler.Serialize().Replace("\r", ""));
        }

        [Fact]
        public void StringListQuotesEachItem()
        {
            // Each item is quoted and the items are joined with ", ". An empty array gives "".
            Assert.Equal("\"a\"", ProjectInfrastructure.MakeStringList(new[] { "a" }));
            Assert.Equal("\"a\", \"b\"", ProjectInfrastructure.MakeStringList(new[] { "a", "b" }));
            Assert.Equal("", ProjectInfrastructure.MakeStringList(new string[0]));
        }

        [Fact]
        public void ValidateFormatReadsParameterActivatorAndTimeout()
        {
            // Line format: a bracketed parameter, then optionally " : " and a bracketed activator,
            // then optionally ", " and a timeout that is a number or a <variable>. Parameter is
            // stored without brackets.
            var line = new MetaTextLine(0, "x : <Peer>, 10");
            Assert.True(line.ValidateFormat());
            Assert.Equal("Peer", line.Parameter);
            Assert.True(line.HasTimeOut);
            Assert.Equal("10", line.TimeOut);
            Assert.True(new MetaTextLine(0, "x : <Peer> : <Act>").ValidateFormat());
            Assert.True(new MetaTextLine(0, "x : <Peer> : <Act>, <T>").ValidateFormat());
            // Each false case breaks one rule: an unbracketed activator, a non-numeric timeout, or
            // an unbracketed parameter.
            Assert.False(new MetaTextLine(0, "x : <Peer> : Act").ValidateFormat());
            Assert.False(new MetaTextLine(0, "x : <Peer>, soon").ValidateFormat());
            Assert.False(new MetaTextLine(0, "x : Peer, 10").ValidateFormat());
        }

        [Fact]
        public void MetaTextKnowsLambdasVariablesAndNumbers()
        {
            // A lambda is <name:args>, and a variable is <name> with no colon. UnwindString drops
            // the outer quotes, and ToInt64 reads 0x hex as well as decimal, so 0x1F gives 31.
            Assert.True(MetaText.IsLambda("<f:x>"));
            Assert.False(MetaText.IsLambda("<x>"));
            Assert.True(MetaText.IsVariable("<x>"));
            Assert.False(MetaText.IsVariable("<f:x>"));
            Assert.Equal("a b", MetaText.UnwindString("\"a b\""));
            Assert.Equal(31, MetaText.ToInt64("0x1F"));
            Assert.Equal(31, MetaText.ToInt64("31"));
        }
    }
}
