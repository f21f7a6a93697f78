/*
 * Tests MetaTextLine, one line of the indented text tree. The tests cover splitting a line into
 * key and value, renaming through the Key and KeyValue setters, child lookup when keys repeat, and
 * serialization. They also load typed objects from files or parsed trees through
 * MetaTextParser.Load and MetaTextObjectLoader.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace ALDADEX.Tests
{
    public class ModelTests
    {
        [Fact]
        public void KeyAndValueSkipQuotesAndBrackets()
        {
            // Colons and semicolons inside quotes or <...> don't split the line. A semicolon
            // outside them starts a note that is dropped, and leading spaces are not part of the
            // key.
            var quoted = new MetaTextLine(0, "  Text : \"a:b;c\" ; note");
            Assert.Equal("Text", quoted.Key);
            Assert.Equal("\"a:b;c\"", quoted.KeyValue);
            var lambda = new MetaTextLine(0, "<Count> : <f:x;y> ; note");
            Assert.Equal("<Count>", lambda.Key);
            Assert.Equal("<f:x;y>", lambda.KeyValue);
            var bare = new MetaTextLine(0, "Set");
            Assert.Equal("Set", bare.Key);
            // A line without a colon has an empty KeyValue.
            Assert.Equal("", bare.KeyValue);
        }

        [Fact]
        public void RenamingKeepsValueAndParentIndex()
        {
            var parent = new MetaTextLine(0, "p");
            var child = parent.AddChildren("a", 1);
            // Renaming re-registers the child under b in the parent's lookup, so a is no longer
            // found. Value is rebuilt as "key : value".
            child.Key = "b";
            child.KeyValue = "2";
            Assert.Same(child, parent.QueryNode("b"));
            Assert.Null(parent.QueryNode("a"));
            Assert.Equal("b : 2", child.Value);
        }

        [Fact]
        public void ChildrenWithOneKeyStayApart()
        {
            var parent = new MetaTextLine(0, "p");
            var a = parent.AddChildren("a", 1);
            // A second child renamed to an existing key doesn't take over the lookup, so the first
            // a is still returned.
            parent.AddChildren("d", 2).Key = "a";
            Assert.Same(a, parent.QueryNode("a"));

            var tree = MetaTextParser.Parse("t\n  x : 1\n  x : 2\n", new Recorder()).QueryNode("t");
            var first = tree.Nodes[0];
            // Parsed duplicates behave the same: QueryNode returns the first x, and Clone
            // serializes identically.
            tree.Nodes[1].KeyValue = "3";
            Assert.Same(first, tree.QueryNode("x"));
            Assert.Equal(tree.Serialize(), tree.Clone().Serialize());
        }

        /// <summary>
        /// Target for the deserializer: keys match property names and values are converted from
        /// text, so "Count : 3" gives 3 and "True" gives true.
        /// </summary>
        public class Limits
        {
            public int Count { get; set; }
            public bool Strict { get; set; }
        }

        [Fact]
        public void SerializeWritesKeyValueLines()
        {
            var root = MetaTextParser.Parse("a : 1 ; note\n  b\n    c :   x\n", new Recorder());
            // The parsed root is a keyless line, so serialization begins with an empty line. The
            // note is dropped and the extra spaces after the colon become one.
            Assert.Equal("\na : 1\n  b\n    c : x\n", root.Serialize().Replace("\r", ""));
        }

        [Fact]
        public void LoadFillsDescriptorsThroughSelectors()
        {
            var product = Path.GetTempFileName();
            File.WriteAllText(product, "ProductName : Tool\nGoal : g\nRequirements\n  R1 : x\n  R2\n");
            var descriptor = MetaTextParser.Load<ProductDescriptor>(product);
            Assert.Equal("Tool", descriptor.ProductName);
            Assert.Equal("g", descriptor.Goal);
            // Requirements children become a set of their keys, with a value (R1 : x) or without
            // one (R2).
            Assert.Equal(new HashSet<string> { "R1", "R2" }, descriptor.Requirements);

            var test = Path.GetTempFileName();
            File.WriteAllText(test, "T01 : Login works\n  Tags : fast, ui\n  Requirements : R1\nStage : 2\n");
            var t = MetaTextParser.Load<TestDescriptor>(test, new Recorder());
            Assert.Equal("T01", t.Id);
            Assert.Equal("Login works", t.Name);
            // The first line's key and value give Id and Name, Tags splits "fast, ui" into two
            // items, and Stage comes from a later top-level line.
            Assert.Equal(new[] { "fast", "ui" }, t.Tags);
            Assert.True(t.HasRequirement("R1"));
            Assert.Equal("2", t.Stage);

            var limits = MetaTextObjectLoader.Deserialize<Limits>(MetaTextParser.Parse("Count : 3\nStrict : True\n", new Recorder()), new Recorder());
            Assert.Equal(3, limits.Count);
            Assert.True(limits.Strict);
        }
    }
}
