/*
 * Tests the pattern engine on trees parsed from text. StructuralMatch lays a pattern tree over a
 * target tree and binds variables and named nodes. Flat and hierarchical transformators run a rule
 * and return how many times it fired. PatternValidator checks a tree against a pattern tree and
 * reports each breach to a Recorder as "key [E n]" or "key [W n]".
 */
using Xunit;
using Zalnovel.Ai;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Tools.ALDADEX;

namespace ALDADEX.Tests
{
    public class AiTests
    {
        /// <summary>
        /// Parses with a throwaway Recorder and returns the first top-level node, so every string
        /// given here must begin with one unindented line.
        /// </summary>
        static MetaTextLine Tree(string text)
        {
            return MetaTextParser.Parse(text, new Recorder()).Nodes[0];
        }

        [Fact]
        public void VariablesMustBindTheSameValueEverywhere()
        {
            var pattern = Tree("<sm-variable(H)> : <sm-*>\n  0 : <sm-variable(From)>\n  1 : <sm-variable(From)>\n");
            // Both children give From the same value $B, so the match succeeds and the head key
            // OnA binds to H.
            var match = StructuralMatch.Match(pattern, Tree("OnA : 1\n  0 : $B\n  1 : $B\n"), false);
            Assert.Equal("OnA", match.QueryPropertyValue("H"));
            Assert.Equal("$B", match.QueryPropertyValue("From"));
            // From would need both $B and $C, so the match fails and returns null.
            Assert.Null(StructuralMatch.Match(pattern, Tree("OnA : 1\n  0 : $B\n  1 : $C\n"), false));
        }

        [Fact]
        public void NodesAndOptionalSectionsClaimChildren()
        {
            var pattern = Tree("Answer\n  <sm-node(Message)> : <sm-*>\n  <sm-optional-section(Set)> : <sm-*>\n");
            var match = StructuralMatch.Match(pattern, Tree("Answer\n  Ping : 1\n  Set\n    <A> : 1\n"), false);
            Assert.Equal("Ping", match.QueryNamedNode("Message").Key);
            // The optional Set section may be left out and the tree still matches.
            Assert.NotNull(StructuralMatch.Match(pattern, Tree("Answer\n  Ping : 1\n"), false));
            // A second plain child, Pong, is not claimed by any pattern line, so the match fails.
            Assert.Null(StructuralMatch.Match(pattern, Tree("Answer\n  Ping : 1\n  Pong : 1\n"), false));
            // A tree whose only child is the Set section does not match.
            Assert.Null(StructuralMatch.Match(pattern, Tree("Answer\n  Set\n    <A> : 1\n"), false));
            // With the last argument true, the search goes below the root and returns the deeper
            // Answer node.
            var nested = StructuralMatch.Match(pattern, Tree("h\n  x\n    Answer\n      Ping : 1\n"), true);
            Assert.Equal("Answer", nested.Node.Key);
        }

        [Fact]
        public void TransformatorsCountFiredRules()
        {
            var flat = new Transformator();
            flat.AddRule(new SentSelfTargetTransform());
            var deep = new HierarchicalTransformator();
            deep.AddRule(new SentSelfTargetTransform());
            var tree = "h\n  Send : <Self>\n    Ping : 1\n  x\n    Send : <Self>\n";
            // Each Fire gets a freshly parsed tree, so counts don't carry over. The root line h
            // alone gives 0, its direct children give 1, and the hierarchical version also reaches
            // the Send under x, giving 2.
            Assert.Equal(0, flat.Fire(Tree(tree)));
            Assert.Equal(1, flat.Fire(Tree(tree).Nodes));
            var root = Tree(tree);
            Assert.Equal(2, deep.Fire(root));
            // The nested self-targeted Send has been rewritten in place to a Raise line.
            Assert.Equal("Raise", root.Nodes[1].Nodes[0].Value);
        }

        [Fact]
        public void PatternValidatorReportsWhatThePatternForbids()
        {
            var recorder = new Recorder();
            var explicitPattern = Tree("Root : Explicit\n  Error : 1\n  A : Mandatory\n    Name : Goal\n    Error : 2\n" +
                                       "  B : Optional\n    Name : \"regex:^Opt\"\n    Structure : Denied\n      Warning : 3\n");
            // A (Mandatory, Name Goal) finds no Goal child, so x gets E2. Opt1 matches B's regex
            // and has a child y under Structure : Denied, which gives W3. Extra matches no entry
            // of an Explicit pattern and gets the root's Error 1. Check returns true even though
            // it reported breaches.
            Assert.True(new PatternValidator().Check(explicitPattern, Tree("x\n  Opt1 : 5\n    y\n  Extra\n"), recorder));
            Assert.Equal(new[] { "x [E2]", "y [W3]", "Extra [E1]" }, recorder.Messages);

            recorder.Messages.Clear();
            var collection = Tree("List : Collection\n  ItemName : regex:^It\n    Error : 4\n  MinCount : 3\n    Error : 5\n");
            // Bad fails the ItemName regex ^It and gets E4. Two items fall short of MinCount 3, so
            // the list l itself gets E5.
            new PatternValidator().Check(collection, Tree("l\n  It1\n  Bad\n"), recorder);
            Assert.Equal(new[] { "Bad [E4]", "l [E5]" }, recorder.Messages);
            // A pattern of unknown type makes Check return false.
            Assert.False(new PatternValidator().Check(Tree("x : Unknown\n"), Tree("l\n"), recorder));

            recorder.Messages.Clear();
            // A root Warning in place of Error turns the report on an unlisted child into W6. Goal
            // satisfies the optional A, so only Extra is reported.
            new PatternValidator().Check(Tree("Root : Explicit\n  Warning : 6\n  A : Optional\n    Name : Goal\n"), Tree("x\n  Goal\n  Extra\n"), recorder);
            Assert.Equal(new[] { "Extra [W6]" }, recorder.Messages);
        }
    }
}
