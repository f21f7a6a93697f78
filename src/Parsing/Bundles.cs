namespace Zalnovel.Parsing
{
	/// <summary>
	/// Common bundles.
	/// </summary>
	public static class Bundles
	{
		/// <summary>
		/// Parentheses, with no mask, nesting allowed, priority 0.
		/// </summary>
		private static readonly TokenBundle FBracketsBundle = new TokenBundle("(", ")", "", true, 0);

		/// <summary>
		/// Brackets standard bundle.
		/// </summary>
		public static TokenBundle BracketsBundle { get { return FBracketsBundle; } }
	}
}
