/*
 * Declares a tree node with a parent, a name, a value and an ordered list of children. Children
 * can be looked up by name or position, reordered, removed and cleared.
 */
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public interface INode<TValue, TInterface> : IEntity
    {
        TInterface Parent { get; }

        /// <summary>
        /// Re-declares Name as read-only here, while the inherited IEntity member still requires a
        /// setter.
        /// </summary>
        string Name { get; }
        TValue Value { get; }

        int NodesCount { get; }

        TInterface QueryNode(string index);
        bool IsNodeExists(string index);

        void AddNode(TInterface item);
        TInterface QueryNode(int i);
        IList<TInterface> Nodes { get; }

        int IndexOfNode(TInterface item);
        void SwapNodes(int x, int y);
        void MoveNodeTo(int item, int position);
        void DeleteNodeAt(int x);
        void ClearNodes();
    }
}
