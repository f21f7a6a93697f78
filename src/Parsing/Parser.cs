/*
 * Extracts the text between an opening token and its matching closing token, as described by
 * TokenBundle objects in BalancedSelectorOptions. CheckTokenInPosition tests for a token at an
 * index and moves the index past it only on a match. SelectBalancedToken uses it to walk forward
 * to the closer, recursing into other bundles of higher priority so that their contents cannot
 * close the active one. The result pairs the selected text with the index reached.
 */
using Zalnovel.Diagnostics;
using Zalnovel.Refactoring;
using System;

namespace Zalnovel.Parsing
{
	// заготовка для UniText - network-friendly, compiler-friendly markup language 
	public class Parser
	{
		/// <summary>
		/// On a full match, start moves past the token and true is returned; otherwise start is
		/// unchanged. A token that would run past the end of source gives false.
		/// </summary>
		public static bool CheckTokenInPosition(string source, ref int start, string token)
		{
			var i = start;
			var stop = start + token.Length;
			if (stop > source.Length) return false;
			var offset = 0;
			while (i < stop && source[i] == token[offset]) {
				i++; offset++;
			}
			if (i == stop) {
				start = i;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Main parsing routine. Look for string between brackets and perform iterative parsing.
		/// </summary>
		public static Tuple<string, int> SelectBalancedToken(string source, int start, int border, BalancedSelectorOptions options)
		{
			TokenBundle bundle = options.MatchBundle(source, start);
			// With no bundle opening at start, an empty string and the unchanged start come back;
			// start + 1 steps over a one-character opener such as "(".
			return bundle != null ? SelectBalancedToken(source, start + 1, border, options, bundle) : new Tuple<string, int>("", start);
		}

		/// <summary>
		/// Подпрограмма распознавания вложенности элемента
		/// </summary>
		public static Tuple<string, int> SelectBalancedToken(string source, int start, int border, BalancedSelectorOptions options, TokenBundle activeBundle)
		{
			var i = start;
			if (activeBundle.StackAllowed) {
				int level = 1;
				if (string.IsNullOrEmpty(activeBundle.MaskToken)) {
					while (i < border) {
						// Only bundles with a higher Priority than the active one match here;
						// recursion skips their whole span, so a closer inside them is not
						// counted.
						var bundle = options.MatchBundle(source, i, activeBundle.Priority);
						if (bundle != null) {
							var inside = SelectBalancedToken(source, i + bundle.OpeningToken.Length, border, options, bundle);
							i = inside.Item2;
						} else if (CheckTokenInPosition(source, ref i, activeBundle.OpeningToken)) { // метка вложенного выражения
							level++;
						} else if (CheckTokenInPosition(source, ref i, activeBundle.ClosingToken)) {
							level--;
							if (level == 0) {
								// Example: for "(a(b))c" from 0, the inner "(" raises level to 2,
								// the two ")" bring it to 0 at i = 6, and "a(b)" is returned with
								// 6.
								return new Tuple<string, int>(source.Substring(start, i - start - 1), i);
							}
						} else i++;
					}
				} else {
					while (i < border) {
						var bundle = options.MatchBundle(source, i, activeBundle.Priority);
						if (bundle != null) {
							var inside = SelectBalancedToken(source, i + bundle.OpeningToken.Length, border, options, bundle);
							i = inside.Item2;
						} else if (CheckTokenInPosition(source, ref i, activeBundle.MaskToken)) {
							// The character after a mask token is skipped, so an escaped opener or
							// closer is not counted.
							if (i < border) i++; // the masked character
						} else if (CheckTokenInPosition(source, ref i, activeBundle.OpeningToken)) { // метка вложенного выражения
							level++;
						} else if (CheckTokenInPosition(source, ref i, activeBundle.ClosingToken)) {
							level--;
							if (level == 0) {
								return new Tuple<string, int>(source.Substring(start, i - start - 1), i);
							}
						} else i++;
					}
				}
			} else {
				// Without stacking, nested openers are not counted and the first closer ends the
				// selection.
				if (string.IsNullOrEmpty(activeBundle.MaskToken)) {
					while (i < border) {
						if (CheckTokenInPosition(source, ref i, activeBundle.ClosingToken)) {
							return new Tuple<string, int>(source.Substring(start, i - start - 1), i);
						}
						i++;
					}
				} else {
					
					while (i < border) {
						if (CheckTokenInPosition(source, ref i, activeBundle.MaskToken)) {
							if (i < border) i++; // the masked character
						} else {
							if (CheckTokenInPosition(source, ref i, activeBundle.ClosingToken)) {
								return new Tuple<string, int>(source.Substring(start, i - start - 1), i);
							}
							i++;
						}
					}

				}
			}

			// Reached when the border comes before a matching closer: the text up to the border is
			// returned whole.
			return new Tuple<string, int>(source.Substring(start, i - start), i);

		}
	}
}
