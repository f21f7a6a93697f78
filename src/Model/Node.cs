using System.Collections.Generic;

namespace Zalnovel.Model
{
  /// <summary>
  /// A basic class for node to merge basic function of all nodes
  /// </summary>
  public abstract class Node<TValue, TInterface> : INode< TValue, TInterface >
    where TInterface : INode< TValue, TInterface >
  {
    /// <summary>
    /// Indexed collection of child nodes
    /// </summary>
    protected readonly Dictionary< string, TInterface > FNodesIndex = new Dictionary< string, TInterface >();

    /// <summary>
    /// Ordered collection of child nodes
    /// </summary>
    protected readonly List< TInterface > FNodes = new List< TInterface >();

    protected Node()
    {
    }

    #region Properties

    public TInterface Parent { get; set; }

    /// <summary>
    /// Name for IEntity interface
    /// </summary>
    public abstract string Name { get; set; }

    /// <summary>
    /// Value for IEntity interface
    /// </summary>
    public abstract TValue Value { get; set; }

    /// <summary>
    /// Number of child nodes
    /// </summary>
    public int NodesCount { get { return FNodes.Count; } }

    /// <summary>
    /// Access to child node by name
    /// </summary>
    /// <param name="index">Name of node being queried</param>
    public TInterface QueryNode(string index)
    {
      TInterface r;
      // Missing name yields default(TInterface), which is null for reference types.
      return FNodesIndex.TryGetValue( index, out r ) ?  r : default(TInterface);
    }

    public bool IsNodeExists(string index)
    {
      return FNodesIndex.ContainsKey( index );
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate name, and then the list is not updated either.
    /// </summary>
    public void AddNode(TInterface item)
    {
      FNodesIndex.Add(item.Name, item);
      FNodes.Add(item);
    }

    public bool RemoveNode(TInterface item)
    {
      var r = FNodes.Remove(item);
      // Removes by name even if another node with that name was indexed, which can drop the wrong
      // entry.
      FNodesIndex.Remove(item.Name);
      return r;
    }

    public bool RemoveNode(string index)
    {
      TInterface r;
      if (FNodesIndex.TryGetValue(index, out r))
      {
        FNodesIndex.Remove(index);
        // The index entry is removed first; if the list no longer holds the node, false is
        // returned but the index has already changed.
        return FNodes.Remove(r);
      }
      return false;
    }

    public void RemoveNodes(IEnumerable<string> indexes)
    {
      foreach (var node in indexes)
        RemoveNode(node);
    }

    public void RemoveNodes(IEnumerable<TInterface> items)
    {
      foreach (var node in items)
        RemoveNode(node);
    }

    /// <summary>
    /// Access to child node by it's index
    /// </summary>
    public TInterface QueryNode(int i)
    {
      return FNodes[i];
    }

    public IList<TInterface> Nodes { get { return FNodes; } }

    public int IndexOfNode(TInterface item)
    {
      return FNodes.IndexOf(item);
    }

    /// <summary>
    /// Reorders the list only; name lookup is unaffected.
    /// </summary>
    public void SwapNodes(int x, int y)
    {
      var swap = FNodes[y];
      FNodes[y] = FNodes[x];
      FNodes[x] = swap;
    }


    public void MoveNodeTo(int item, int position)
    {
      var swap = FNodes[item];
      FNodes.RemoveAt(item);
      // After RemoveAt, later positions shift down one; e.g. moving 1 to 4 inserts at 3, so the
      // node lands before the old item 4.
      if (position > item) position--;
      FNodes.Insert(position, swap);
    }

    public void DeleteNodeAt(int x)
    {
      // Removes the index entry by name before the list entry, keeping both collections in step.
      var n = FNodes[x];
      FNodesIndex.Remove(n.Name);
      FNodes.RemoveAt(x);
    }

    public void ClearNodes()
    {
      FNodes.Clear();
      FNodesIndex.Clear();
    }
    #endregion
  }
}
