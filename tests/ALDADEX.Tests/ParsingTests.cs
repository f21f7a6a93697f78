/*
 * Tests MetaTextParser on raw text. Two-space indents build the nesting. Bad indents and blank
 * lines go to a Recorder as a zero-based line index and a code. Comments are skipped and "|"
 * labels are reported as regions. @nonutx keeps deeper lines as written, and ValidateKeyNames
 * finds repeated keys. Parser.SelectBalancedToken is tested on quoted and bracketed tokens with
 * and without an escape mask.
 */
using Xunit;
using Zalnovel.Parsing;

namespace ALDADEX.Tests
{
    public class ParsingTests
    {
        [Fact]
        public void NestingFollowsTwoSpaceIndents()
        {
            // Unindented keys are root children, and each two more spaces go one level down. The
            // root itself has no Parent.
            var root = MetaTextParser.Parse("a\n  b : 1\n    c\n  d\ne : 2\n", new Recorder());
            Assert.Equal(new[] { "a", "e" }, root.GetChildKeyNames());
            var a = root.QueryNode("a");
            Assert.Equal(new[] { "b", "d" }, a.GetChildKeyNames());
            Assert.Equal("1", a.QueryNode("b").KeyValue);
            Assert.Equal("c", a.QueryNode("b").Nodes[0].Key);
            Assert.Null(root.Parent);
        }

        [Fact]
        public void IndentAndGapErrorsAreReported()
        {
            var recorder = new Recorder();
            var root = MetaTextParser.Parse("a\n   odd\n    deep\n  b\n\nc\n", recorder);
            // The three-space "odd" (index 1) and the four-space "deep" (index 2) are each
            // reported and dropped, so a keeps only b. The empty line at index 4 is reported, but
            // parsing goes on to c.
            Assert.Equal(new[] { "1 E0000001", "2 E0000002", "4 E0000007" }, recorder.Messages);
            Assert.Equal(new[] { "b" }, root.QueryNode("a").GetChildKeyNames());
            Assert.NotNull(root.QueryNode("c"));
        }

        [Fact]
        public void CommentsAndLabelsAreNotLines()
        {
            var recorder = new Recorder();
            var root = MetaTextParser.Parse("; note\na : 1 ; tail\n| Region: Main\n  b\n", recorder);
            // The label is reported as a region with index 2 and name Main and is not a line, so b
            // still nests under a.
            Assert.Equal(new[] { "region 2 Main" }, recorder.Messages);
            Assert.Equal("1", root.QueryNode("a").KeyValue);
            Assert.Equal("b", root.QueryNode("a").Nodes[0].Key);
        }

        [Fact]
        public void NonUtxKeepsDeeperLinesVerbatim()
        {
            var root = MetaTextParser.Parse("a : @nonutx\n  x : 1\n      y\nb\n", new Recorder());
            var a = root.QueryNode("a");
            Assert.True(a.NonUtx);
            // Under @nonutx a six-space child keeps its full text instead of being an indent
            // error, and b at indent 0 ends the block.
            Assert.Equal(2, a.Nodes.Count);
            Assert.Equal("      y", a.Nodes[1].Value);
            Assert.NotNull(root.QueryNode("b"));
            // Parse also accepts the text as an array of lines.
            var lines = MetaTextParser.Parse(new[] { "a : @nonutx", "  x : 1", "  y" }, new Recorder());
            Assert.Equal(new[] { "x", "y" }, lines.QueryNode("a").GetChildKeyNames());
        }

        [Fact]
        public void BalancedTokensSkipMasksAndInnerStrings()
        {
            var strings = new BalancedSelectorOptions(TokenBundle.StringBundle);
            // The outer quotes are removed and the escaped quote stays as written.
            Assert.Equal("a\\\"b", Parser.SelectBalancedToken("\"a\\\"b\" c", 0, 8, strings).Item1);
            // An unclosed quote yields everything after it up to the end.
            Assert.Equal("abc", Parser.SelectBalancedToken("\"abc", 0, 4, strings).Item1);
            Assert.Equal("", Parser.SelectBalancedToken("x\"", 1, 2, strings).Item1);
            var masked = new BalancedSelectorOptions(new TokenBundle("(", ")", "\\", true));
            // With mask \ the escaped ) does not close the bracket.
            Assert.Equal("a\\)b", Parser.SelectBalancedToken("(a\\)b)", 0, 6, masked).Item1);
            foreach (var mask in new[] { "", "\\" })
            {
                var brackets = new BalancedSelectorOptions(new TokenBundle("(", ")", mask, true));
                brackets.AddBundle(TokenBundle.StringBundle);
                // With the string bundle added, a ) inside quotes does not close the bracket, with
                // or without a mask.
                Assert.Equal("a \")\" b", Parser.SelectBalancedToken("(a \")\" b)", 0, 9, brackets).Item1);
            }
        }

        [Fact]
        public void DuplicateKeysAreReported()
        {
            var recorder = new Recorder();
            var root = MetaTextParser.Parse("a : 1\n  x : 1\n  x : 2\n", recorder);
            MetaTextParser.ValidateKeyNames(root, recorder);
            // x repeats under a, which gives exactly one message. Parsing itself reported nothing
            // to the same recorder.
            Assert.Single(recorder.Messages);
            Assert.StartsWith("x E0000032", recorder.Messages[0]);
        }
    }
}
