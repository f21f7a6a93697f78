using System.Collections.Generic;

namespace Zalnovel.Parsing
{
	/// <summary>
	/// The minimalist option for BalancedSelector class behavior.
	/// </summary>
	public class BalancedSelectorOptions
	{
		/// <summary>
		/// Shared instance; adding a bundle to it affects every user.
		/// </summary>
		private static readonly BalancedSelectorOptions FBracketSelectorOptions = new BalancedSelectorOptions(Zalnovel.Parsing.Bundles.BracketsBundle);
		private readonly List<TokenBundle> FBundles = new List<TokenBundle>();

		public BalancedSelectorOptions() { }

		public BalancedSelectorOptions(TokenBundle bundle)
		{
			AddBundle(bundle);
		}

		/// <summary>
		/// Add bundle to collection.
		/// </summary>
		public void AddBundle(TokenBundle value)
		{
			FBundles.Add(value);
		}

		/// <summary>
		/// Finds ANY bundle object matching part of string
		/// </summary>
		internal TokenBundle MatchBundle(string source, int start)
		{
			foreach (var b in Bundles) {
				// Substring throws when the opening token runs past the end of source; bundles are
				// tried in insertion order and the first match wins.
				if (source.Substring(start, b.OpeningToken.Length) == b.OpeningToken) return b;
			}

			return null;
		}

		/// <summary>
		/// Finds ANY bundle object matching part of string
		/// </summary>
		internal TokenBundle MatchBundle(string source, int start, int priority)
		{
			foreach (var b in Bundles) {
				// Only bundles with a strictly higher priority than the active one may nest inside
				// it.
				if (b.Priority > priority && source.Substring(start, b.OpeningToken.Length) == b.OpeningToken) return b;
			}

			return null;
		}

		public static BalancedSelectorOptions BracketSelectorOptions { get { return FBracketSelectorOptions; } }

		/// <summary>
		/// Bundle collection.
		/// </summary>
		public List<TokenBundle> Bundles { get { return FBundles; } }
	}
}
