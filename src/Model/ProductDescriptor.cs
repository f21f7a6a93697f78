/*
 * Holds a product name and the set of direct child key names read from its "Requirements" subkey.
 */
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public class ProductDescriptor : Descriptor
    {
        public string ProductName { get; set; }

        [SubKeyChildNamesSelector("Requirements")]
        public HashSet<string> Requirements { get; set; }
    }
}
