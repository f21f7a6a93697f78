/*
 * Models one line of an indented key : value text as a tree node. The raw text is kept in Value,
 * and the key, value, comment and documentation parts are parsed from it on demand, with double
 * quotes and <...> brackets respected. Children live in an ordered list plus a key index inherited
 * from Node. AddChild and Insert accept a child whose key is already taken: AddChild files it
 * under a conflicted key, and Insert leaves it unindexed. AddNode and AddChildren throw on a taken
 * key. Setting Value moves the line's entry in its parent's index, and Serialize writes the tree
 * back out as indented text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Meta;
using Zalnovel.Platform;
using Zalnovel.Diagnostics;

namespace Zalnovel.Model
{
  public class MetaTextLine : Node< string, MetaTextLine >, IComparable< MetaTextLine >
  {
    #region Attributes

    /// <summary>
    /// Raw line text, plus cached Key and KeyValue parts; setting Value empties both caches, so
    /// they are parsed again from the new text.
    /// </summary>
    private string FValue;
    private string FKeyName;
    private string FKeyValue;

    /// <summary>
    /// Order number in parental list
    /// </summary>
    public int Index { get; private set; }

    #endregion

    #region Properties

    public override string Value
    {
      get { return FValue; }
      set
      {
        // The old key is read before the text changes, because RenameKey needs it to find this
        // line's current entry in the parent's index.
        var key = Key;
        FValue = value;
        FKeyName = string.Empty;
        FKeyValue = string.Empty;

        // Hack to keep conflicted tree opening keys in consistent
        // way (first goes the parent node key then the child node)
        if (Parent != null)
        {
          Parent.RenameKey(key, Key, this);
        }
      }
    }

    private void RenameKey(string oldKey, string newKey, MetaTextLine l)
    {
      // Only an entry that points at l moves; a key a sibling holds stays with it, and l is then
      // left unindexed, as Insert does with a duplicate.
      MetaTextLine indexed;
      if (FNodesIndex.TryGetValue(oldKey, out indexed) && indexed == l)
        FNodesIndex.Remove(oldKey);
      if (!FNodesIndex.ContainsKey(newKey))
        FNodesIndex.Add(newKey, l);
    }

    public MetaTextLine(int index, string data)
    {
      Index = index;
      FValue = data;
    }

    /// <summary>
    /// FValue is set before parent.AddChild because AddChild files the child in the index under
    /// Key, which is parsed from that text.
    /// </summary>
    public MetaTextLine(int index, string data, MetaTextLine parent)
    {
      Index = index;
      FValue = data;
      if (parent != null)
        parent.AddChild(this);
      if (parent == this) throw new Exception("FUCK!");
      Parent = parent;
    }

    public MetaTextLine(string data, MetaTextLine parent)
    {
      Index = 0;
      FValue = data;
      if (parent != null)
        parent.AddChild(this);
      if (parent == this) throw new Exception("FUCK!");
      Parent = parent;
    }

    /// <summary>
    /// Needs a non-null Parent; returns the next sibling in list order, or null for the last child.
    /// </summary>
    public MetaTextLine GetNext()
    {
// ReSharper disable once InconsistentlySynchronizedField
      var i = Parent.FNodes.IndexOf(this);
      return Parent.FNodes.Count > (i + 1) ? Parent.FNodes[i + 1] : null;
    }

    public void AddChild(MetaTextLine l)
    {
      // Children of a NonUtx line go only into the ordered list, so QueryNode does not find them
      // unless RebuildIndex runs later.
      if (!NonUtx)
      {
        if (!FNodesIndex.ContainsKey(l.Key))
        {
          FNodesIndex.Add(l.Key, l);
          FNodes.Add(l);
        }
        else
        {
          // A duplicate key is indexed under "-conflicted" plus the counter, which grows with
          // each duplicate so that every one keeps its own entry.
          FNodesIndex[GetUniquePrefix("-conflicted") + l.Key] = l;
          FNodes.Add(l);
        }
      }
      else
        FNodes.Add(l);
    }

    /// <summary>
    /// Static, so one counter serves every parent; each call returns a number no earlier call has
    /// returned.
    /// </summary>
    private static int FCounter = 0;
    private static string GetUniquePrefix(string p)
    {
      return p + FCounter++;
    }

    /// <summary>
    /// Position of divider character (:) in data
    /// </summary>
    public int DividerPosition
    {
      get
      {
        return FindDivider(Value);
      }
    }


    /// <summary>
    /// Position of comments in data
    /// </summary>
    public int CommentPosition
    {
      get
      {
        return FindComment(Value, DividerPosition);
      }
    }

    /// <summary>
    /// Scans from startPos for the first ';' or '|' outside double quotes and outside &lt;...&gt;
    /// brackets, and returns v.Length when there is none. For 'a : "x;y" ; z', starting at the
    /// divider 2, the quoted ';' is passed over and 10 is returned.
    /// </summary>
    static int FindComment(string v, int startPos)
    {
      var quoted = false;
      var angles = 0;
      for (int index = startPos, n = v.Length; index < n; ++index)
      {
        switch (v[index])
        {
          case '"':
            quoted ^= true;
            break;

          case '<':
            angles++;
            break;

          case '>':
            // A '>' right after '-' does not close a bracket, so an arrow "->" inside <...> leaves
            // the depth unchanged.
            if (index > 1 && v[index - 1] != '-')
              angles--;
            break;

          case ';':
          case '|':
            if (!quoted && angles == 0) return index;
            break;
        }
      }
      return v.Length;
    }

    /// <summary>
    /// Returns the first ':' outside quotes and brackets, but stops earlier at an unquoted ';' or
    /// '|', so a colon inside a comment is not taken; returns v.Length when none occurs. For "a ; b
    /// : c" it returns 2, which makes the key "a".
    /// </summary>
    static int FindDivider(string v)
    {
      var quoted = false;
      var angles = 0;
      for (int index = 0, n = v.Length; index < n; ++index)
      {
        switch (v[index])
        {
          case ':':
            if (!quoted && angles == 0)
              return index;
            break;

          case '"':
            quoted = !quoted;
            break;

          case '<':
            angles++;
            break;

          case '>':
            angles--;
            break;

          case ';':
          case '|':
            if (!quoted && angles == 0) return index;
            break;
        }
      }
      return v.Length;
    }

    /// <summary>
    /// How many spaces before first non space character is found
    /// </summary>
    public int IdentSize
    {
      get
      {
        int i = 0;
        int l = Value.Length;
        // Every character up to and including space counts, so a tab or other control character
        // counts as one each.
        while (i < l && Value[i] <= ' ')
          i++;
        return i;
      }
    }


    public override string Name
    {
      get { return Key; }
      set { /* exists to supply IEntity interface with required property for easy iteration over nodes */ }
    }


    public string Key
    {
      get
      {
        // The parsed key stays cached in FKeyName until Value is set again; an empty key is parsed
        // again on every read.
        if (!string.IsNullOrEmpty(FKeyName)) return FKeyName;
        if (string.IsNullOrEmpty(FValue)) return "";

        var p = FindDivider(FValue);
        // For ":x", p is 0 and the whole trimmed text ":x" becomes the key. A line with no divider
        // gets p equal to its length, so its whole trimmed text is the key.
        FKeyName = p > 0 ? FValue.Substring(0, p).Trim() : FValue.Trim();
        return FKeyName;
      }
      set
      {
        var text = Value;
        if (string.IsNullOrEmpty(text))
        {
          Value = value;
          FKeyName = string.Empty;
          return;
        }

        // Only the text before the first ':', ';' or '|' is replaced, and its leading spaces are
        // kept. For "  old : 5" and value "new", divider is 6, the indent is 2, and Value becomes
        // "  new: 5". Otherwise the new key replaces the whole line.
        var divider = text.FindFirstOf( new[] { ':', ';', '|' } );
        if (divider > 0)
        {
          var s = text.Substring( 0, divider );
          var ts = s.TrimStart();

          Value = new string( ' ', s.Length - ts.Length ) + value + text.Substring( divider );
          FKeyName = string.Empty;
        }
        else
        {
          Value = value;
          FKeyName = string.Empty;
        }
      }
    }

    public string KeyValue
    {
      get
      {
        if (!string.IsNullOrEmpty(FKeyValue)) return FKeyValue;

        // The value is the text between the first ':' and CommentPosition, trimmed. For "name : 5
        // ; note", CommentPosition is 9, v is "name : 5 " and the result is "5". Without a ':'
        // past position 0, the result is empty.
        int endOfValue = CommentPosition;
        string v = endOfValue > 0 ? FValue.Substring(0, endOfValue) : FValue;

        int i = v.IndexOf(":", StringComparison.Ordinal);
        if (i > 0)
        {
          var s = v.Substring(i + 1);

          // skip all spaces
          i = 0; while (i < s.Length && s[i] <= ' ') i++;

          // skip normally defined values
          int n;
          while (i < s.Length && s[i] == '\"')
          {
            i++; n = 1; while (i < s.Length && n > 0) { if (s[i - 1] != '\\' && s[i] == '\"') n--; i++; }
          }

          // skip safe definitions
          while (i < s.Length && s[i] == '<')
          {
            i++;
            var b = 1;
            while (i < s.Length && b > 0)
            {
              if (s[i - 1] != '\\' && s[i] == '>')
                b--;

              if (s[i - 1] != '\\' && s[i] == '<')
                b++;

              var n2 = i;
              while (i < s.Length && s[i] == '\"')
              {
                i++;
                n = 1;
                while (i < s.Length && n > 0) { if (s[i - 1] != '\\' && s[i] == '\"') n--; i++; }
              }

              if (n2 == i) i++;
            }
          }

          return s.Trim();
        }
        return "";
      }
      set
      {
        FKeyValue = value;
        var divider = DividerPosition;
        var text = Value;
        // An empty value cuts the line back to its key part; otherwise the trimmed key part gets "
        // : " and the value appended. Either way, any comment after the old value is dropped:
        // setting "a : 1 ; c" to "2" gives "a : 2".
        if (string.IsNullOrEmpty(value)) { Value = divider > 0 ? text.Substring(0, divider) : Value.TrimEnd(); }
        else { Value = ((divider > 0 ? text.Substring(0, divider).TrimEnd() : Value.TrimEnd()) + " : " + value); }
      }
    }

    /// <summary>
    /// Removes comments from given string
    /// </summary>
    public static string RemoveComments(string s)
    {
      // Without a ':', the string is cut at the first ';' or '|'. With one, the scan skips spaces,
      // double-quoted strings and <...> blocks right after the colon, and cuts only at a ';' or
      // '|' past them: 'k : "a;b" ; c' gives 'k : "a;b" ' with its trailing space.
      int i = s.IndexOf(":", StringComparison.Ordinal);
      if (i < 0)
      {
        int j = s.IndexOf(";", StringComparison.Ordinal); if (j < 0) j = s.Length;
        int k = s.IndexOf("|", StringComparison.Ordinal); if (k < 0) k = s.Length;
        
        int t = j < k ? j : k;
        return s.Substring(0, t);
      }
      else
      {
        i++;

        // skip all spaces
        while (i < s.Length && s[i] <= ' ') i++;

        // skip normally defined values
        int n;
        while (i < s.Length && s[i] == '\"')
        {
          i++; n = 1; while (i < s.Length && n > 0) { if (s[i - 1] != '\\' && s[i] == '\"') n--; i++; }
        }

        // skip safe definitions
        while (i < s.Length && s[i] == '<')
        {
          i++;
          var b = 1;
          while (i < s.Length && b > 0)
          {
            if (s[i - 1] != '\\' && s[i] == '>')
              b--;

            if (s[i - 1] != '\\' && s[i] == '<')
              b++;

            var n2 = i;
            while (i < s.Length && s[i] == '\"')
            {
              i++;
              n = 1;
              while (i < s.Length && n > 0) { if (s[i - 1] != '\\' && s[i] == '\"') n--; i++; }
            }

            if (n2 == i) i++;
          }
        }

        int j = s.IndexOf(";", i, StringComparison.Ordinal); if (j < 0) j = s.Length;
        int k = s.IndexOf("|", i, StringComparison.Ordinal); if (k < 0) k = s.Length;

        int t = j < k ? j : k;
        return s.Substring(0, t);
      }
    }

    public string Serialize(string ident = "")
    {
      // Writes this line as "Key : KeyValue", or as just Key, which drops comments and the
      // original spacing. Its children follow on later lines with two more spaces of indentation,
      // except under a line with an empty Value or the key "<root>".
      string r = ident;

      string newIdent;
      if (!string.IsNullOrEmpty(Value))
      {
        if (string.IsNullOrEmpty(KeyValue)) r += Key;
        else r += Key + " : " + KeyValue;
        // there is not point to increase ident for the first level
        // as well as for root key
        newIdent = Key != "<root>" ? "  " : "";
      }
      else
        newIdent = "";

      r += Environment.NewLine;
      // A line whose value is "@nonutx" writes each child's raw Value followed by "\n", without
      // recursing, so grandchildren are not written.
      if (KeyValue == "@nonutx")
      {
        foreach (var n in FNodes)
        {
          r += n.Value;
          r += "\n";
        }
      }
      else
      {
        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach (var n in FNodes)
        {
          r += n.Serialize(ident + newIdent);
        }
      }
      return r;
    }

    #endregion

    #region Methods

    public string Documentation
    {
      get
      {
        // Documentation starts at the earlier of two bars: the first '|' at or after
        // CommentPosition, and the last '|' in the line. That bar is included, so "a : 1 ; x |
        // doc" gives "| doc", and a line with no '|' gives an empty string.
        int i = CommentPosition;
        if (i > 0)
          i = Value.IndexOf( "|", i, StringComparison.Ordinal );

        if (i < 0)
          i = Value.Length;

        var lastBar = Value.LastIndexOf("|", StringComparison.Ordinal);
        if (lastBar < 0)
          lastBar = Value.Length;

        var startPos = i < lastBar ? i : lastBar;

        if (startPos > 0)
          return Value.Substring(startPos).Trim();
        
        return "";
      }
    }

    public void Replace(string token, string value)
    {
      // Each change goes through the Value setter, so a line whose key changes is filed again in
      // its parent's index before the descendants are processed.
      Value = Value.Replace(token, value);
      foreach (var node in FNodes) node.Replace(token, value);
    }

    public IList<string> GetChildKeyNames()
    {
      var list = new List<string>();
      foreach (var node in FNodes)
        list.Add(node.Key);

      return list;
    }

    /// <summary>
    /// Compares key, value and child count, then each child by key; each child of h2 is matched
    /// once, so duplicate-key children are compared one to one.
    /// </summary>
    public static bool IsEqual(MetaTextLine h1, MetaTextLine h2)
    {
      if (h1.Key != h2.Key || h1.KeyValue != h2.KeyValue || h1.Nodes.Count != h2.Nodes.Count) return false;
      var matched = new List<MetaTextLine>();
      // The order of children does not matter, since each child of h1 is searched for among all
      // unmatched children of h2.
      foreach (var node in h1.Nodes)
      {
        var t2node = h2.Nodes.FirstOrDefault(n => n.Key == node.Key && !matched.Contains(n) && IsEqual(node, n));
        if (t2node == null) return false;
        matched.Add(t2node);
      }
      return true;
    }

    public string GetSubkeyValue(string name, string dflt = "")
    {
      // The lookup goes through the key index, so only the child filed under the plain key is
      // found; children filed under conflicted keys, and unindexed ones, give dflt.
      MetaTextLine n = QueryNode(name);
      return n == null ? dflt : n.KeyValue;
    }

    public void Insert(int p, MetaTextLine l)
    {
      // The child always enters the list at p but is indexed only when its key is free, so a
      // duplicate is reached by position, not by QueryNode.
      FNodes.Insert(p, l);
      if (FNodesIndex != null)
      {
        if (!FNodesIndex.ContainsKey(l.Key))
          FNodesIndex.Add(l.Key, l);
      }
    }

    public void SetChildren(IList<MetaTextLine> list)
    {
      // List and index are emptied, then each item goes through AddChild, so duplicate-key and
      // NonUtx handling apply; the items' Parent is left as it was.
      Clear();
      foreach (var item in list)
      {
        AddChild(item);
      }
    }

    public MetaTextLine AddNode(string p)
    {
      // The new line gets Index 0 and goes through Node.AddNode, whose Dictionary.Add throws
      // ArgumentException if a child with the same key is already indexed.
      var r = new MetaTextLine(0, p);
      AddChildren(r);
      return r;
    }

    public MetaTextLine AddChildren<T>(string key, T value)
    {
      // The text is "key : value", with the value in its string form; a taken key throws the same
      // way as in AddNode.
      var r = new MetaTextLine(0, key + " : " + value);
      AddChildren(r);
      return r;
    }

    public void AddChildren(MetaTextLine l)
    {
      // The child is indexed under its Name, which is its Key, before its Parent is set.
      AddNode(l);
      l.Parent = this;
    }

    public void AddRange(IEnumerable<MetaTextLine> list)
    {
      foreach (var child in list)
        AddChildren(child);
    }

    /// <summary>
    /// Clones node and its chidlren recurively
    /// </summary>
    /// <returns>Cloned node</returns>
    public MetaTextLine Clone()
    {
      // Index and flags such as NonUtx are not copied; clones start at 0. AddChild keeps
      // duplicate-key children, as the parser does.
      MetaTextLine t = new MetaTextLine(0, Value);
      foreach (var node in Nodes)
      {
        var c = node.Clone();
        t.AddChild(c);
        c.Parent = t;
      }
      return t;
    }

    public void AddOrMergeChildren(MetaTextLine l)
    {
      // When a child with l's key exists, l's own text is discarded and its children are merged
      // into that child recursively. Otherwise l itself is attached with its subtree, not a copy.
      var e = QueryNode(l.Key);
      if (e != null)
      {
        foreach (var c in l.Nodes)
          e.AddOrMergeChildren(c);
      }
      else
        AddChildren(l);
    }


    public string SelectPart( MetaTextSelectionMode mode )
    {
      switch (mode)
      {
        case MetaTextSelectionMode.Key:
          return Key;
        case MetaTextSelectionMode.Value:
          return KeyValue;
        case MetaTextSelectionMode.AllText:
          return Value;
        case MetaTextSelectionMode.Ident:
          return new string( ' ', IdentSize );
        default:
          return "";
      }
    }

    public void RebuildIndex()
    {
      // Rebuilt from list order, so the first child with each key wins. Conflicted entries made by
      // AddChild are dropped, and children of a NonUtx line are indexed too.
      FNodesIndex.Clear();
      foreach (var item in FNodes)
        if (!FNodesIndex.ContainsKey(item.Key))
          FNodesIndex.Add(item.Key, item);
    }

    public bool HasTimeOut { get; set; }

    public string TimeOut { get; set; }

    public bool NonUtx { get; set; }

    /// <summary>
    /// True if Key is a number
    /// </summary>
    public bool IsNumericKey {
      get {
        return Zalnovel.Platform.Math.IsNumber(Key);
      }
    }


    public int Length
    {
      get
      {
        return FValue.Length;
      }
    }

    public string Parameter { get; set; }

    /// <summary>
    /// Sorts the child nodes by their keys
    /// </summary>
    public void SortChildren()
    {
      // List.Sort uses CompareTo, an ordinal key comparison, and is not stable, so children with
      // equal keys may change order; the index is keyed by name and stays valid.
      FNodes.Sort();
    }

    /// <summary>
    /// Clears all node branches from current node
    /// </summary>
    public void Clear()
    {
      ClearNodes();
    }

    #endregion

    /// <summary>
    /// IComparable interface implementation which gives capability to sort the nodes 
    /// </summary>
    public int CompareTo(MetaTextLine other)
    {
      return string.CompareOrdinal(Key, other.Key);
    }
  }
}
