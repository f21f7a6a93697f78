/*
 * Describes a requirements node: a prefix, a group, the "Requirements" subkey kept as a raw
 * MetaTextLine, and child descriptors forming a tree.
 */
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public class RequirementsDescriptor : Entity
    {
        public string Prefix { get; set; }

        [SubKeySelector("Requirements")]
        public MetaTextLine RequirementsList { get; set; }

        public string Group { get; set; }

        private readonly List<RequirementsDescriptor> FChildren = new List<RequirementsDescriptor>();

        public List<RequirementsDescriptor> Children { get { return FChildren; } }
    }
}
