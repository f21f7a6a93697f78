/*
 * Parses small meta-text trees and checks that rule transforms either rewrite them in place and
 * return true, or return false.
 */
using Xunit;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Tools.ALDADEX;

namespace ALDADEX.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Returns the first top-level node, and parser messages go to a Recorder that is never
        /// read.
        /// </summary>
        static MetaTextLine Tree(string text)
        {
            return MetaTextParser.Parse(text, new Recorder()).Nodes[0];
        }

        static string Text(MetaTextLine line)
        {
            // Removing carriage returns lets the expected strings use bare newlines.
            return line.Serialize().Replace("\r", "");
        }

        [Fact]
        public void AnswerBecomesSendToTheActivatorSource()
        {
            var full = Tree("Answer\n  Status.Response : 1\n    Count : <Count>\n  Set\n    <A> : 1\n");
            // The Answer head becomes Send to ?activator.SourceId, and every child stays as it
            // was.
            Assert.True(new AnswerTransform().TryFire(full));
            Assert.Equal("Send : ?activator.SourceId\n  Status.Response : 1\n    Count : <Count>\n  Set\n    <A> : 1\n", Text(full));
            // With two plain children A and B the transform declines.
            Assert.False(new AnswerTransform().TryFire(Tree("Answer\n  A : 1\n  B : 1\n")));

            var shortForm = Tree("Answer : Ping.Response\n");
            // The short form turns the named message into a child with value 1.
            Assert.True(new AnswerShortTransform().TryFire(shortForm));
            Assert.Equal("Send : ?activator.SourceId\n  Ping.Response : 1\n", Text(shortForm));
            var wildcard = Tree("Answer : *\n");
            // A wildcard answer is declined, and the text is left unchanged.
            Assert.False(new AnswerShortTransform().TryFire(wildcard));
            Assert.False(new AnswerShortTransform().TryFire(Tree("Answer : -> <X>\n")));
            Assert.Equal("Answer : *\n", Text(wildcard));
        }

        [Fact]
        public void MinimizeVerificationsDropsTheCheckThatTheOtherBranchImplies()
        {
            const string handler = "OnFlag : 1\n  Verify\n    0 : $B\n      Flag.Changed : 1\n        Enabled : False\n      Raise\n        Off : 1\n" +
                                   "    1 : $B\n      Flag.Changed : 1\n        Enabled : True\n      Raise\n        On : 1\n";
            var h = Tree(handler);
            Assert.True(new MinimizeVerificationsTransform().TryFire(h));
            // Only the Enabled : True check under branch 1 is dropped.
            Assert.Equal(handler.Replace("        Enabled : True\n", ""), Text(h));
            // The dual transform does not fire on this handler.
            Assert.False(new MinimizeVerificationsTransformDual().TryFire(Tree(handler)));
            // Branches with different values, $B and $C, block the rewrite.
            Assert.False(new MinimizeVerificationsTransform().TryFire(Tree(handler.Replace("1 : $B", "1 : $C"))));
        }
    }
}
