/// <summary>
/// Tag-pattern defaults for route patterns.
/// </summary>
static class TagExtension
{
	// What a ":name" alias captures when no bracketed regex follows: one segment, up to the next '/'
	public const string ALIAS_MATCH_REGEX = "[^/]+";
}
