/*
 * Declares how an object of a requested type is selected from a meta text tree, with problems sent
 * to the given reporter.
 */
using System;

namespace Zalnovel.Model
{
    public interface IMetaTextSelector
    {
        object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter);
    }
}
