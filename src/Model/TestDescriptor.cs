/*
 * Describes a test whose Id, Name, Tags and Requirements are filled by selectors that all point at
 * the first child node, index 0. Configuration, Variants and Stage carry no selector attribute.
 */
using Zalnovel.Meta;
using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public class TestDescriptor : IEntity
    {
        public TestDescriptor()
        {
            // Both lists start empty, so HasRequirement works even if nothing is loaded into them.
            Tags = new List<string>();
            Requirements = new List<string>();
        }

        public bool HasRequirement(String s)
        {
            return Requirements.Contains(s);
        }

        public String Configuration { get; set; }

        [KeyNameByIndexSelector(0)]
        public String Id { get; set; }


        [SubKeyValueByIndexSelector(0, "Tags")]
        public List<String> Tags { get; set; }

        [SubKeyValueByIndexSelector(0, "Requirements")]
        public List<String> Requirements { get; set; }

        [KeyValueByIndexSelector(0)]
        public String Name { get; set; }

        public MetaTextLine Variants { get; set; }

        public String Stage { get; set; }

    }
}
