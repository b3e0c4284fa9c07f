using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Turns a route pattern into a regex: letters and digits are literal, bracketed parts are optional
/// regex groups, and ":name" makes an optional named capture.
/// </summary>
static class RoutePatterns
{
	// Create a regex for matching tags set
	public static Regex CreatePatternRegex(string input)
	{
		var pattern = new StringBuilder();
		
		// Must match entire input
		pattern.Append('^');

		for (int i=0; i<input.Length; i++)
		{
			// Special characters
			char ch = input[i];
			if (!char.IsLetterOrDigit(ch))
			{
				// Is it a regex
				var regex = ReadRegex(input, ref i);
				if (regex != null)
				{
					pattern.AppendFormat("(?:{0})?", regex);
					// ReadRegex leaves i just past the closing bracket; stepping back lets the
					// loop increment land there.
					i--;
					continue;
				}
				else if (ch == ':')
				{
					// Look for alias first
					i++;
					int start = i;
					while (i < input.Length && char.IsLetterOrDigit(input[i]))
						i++;

					if (i > start)
					{
						// Get the alias name
						var alias = input.Substring(start, i - start);

						// Check for alias regex
						var regex2 = ReadRegex(input, ref i);
						if (regex2 == null)
							regex2 = TagExtension.ALIAS_MATCH_REGEX;

						pattern.AppendFormat("(?<{0}>{1})?", alias, regex2);
						i--;
						continue;
					}

					// No name followed the colon, so step back and escape the colon itself.
					i--;
				}

				// Escape
				pattern.Append('\\');
				pattern.Append(ch);
			}
			else
			{
				// Copy it out
				pattern.Append(ch);
			}
		}

		return new Regex(pattern.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
	}

	// Helper to extract bracketed regular expression from a tags command string
	static string ReadRegex(string input, ref int iPos)
	{
		// End of string?
		if (iPos >= input.Length)
			return null;

		// Check for bracket
		if (input[iPos] != '(')
			return null;

		// Find closing bracket
		int i = iPos;
		int brackets = 0;
		while (i < input.Length)
		{
			// Skip escaped characters
			if (input[i] == '\\')
			{
				// Skips the escaped character so escaped brackets do not change the depth.
				i += 2;
				continue;
			}

			// Check for bracket level change
			if (input[i] == '(')
				brackets++;
			if (input[i] == ')')
			{
				brackets--;
				if (brackets == 0)
					break;
			}

			i++;
		}

		// Found a closing bracket?
		if (i < input.Length)
		{
			// Returns the text inside the outer brackets, without the brackets themselves.
			var re = input.Substring(iPos + 1, i - iPos - 1);
			iPos = i + 1;
			return re;
		}

		return null;
	}

	// Evaluate a set of tags against a tags command
	public static BindingDescriptor MatchRoute(string tagsCommand, string tags)
	{
		// Match the tags command string to the tags
		var re = CreatePatternRegex(tagsCommand);
		var match = re.Match(tags);
		if (!match.Success)
			return null;

		// Length of the matched part
		int cchMatched = match.ToString().Length;
		// The match must stop at the end of the text or just before a '/', so a pattern cannot
		// match part of a segment.
		if (cchMatched < tags.Length && tags[cchMatched] != '/')
			return null;

		// Setup result
		var rtn = new BindingDescriptor();

		// Extract parts that match
		var groups = match.Groups;
		// Numbered groups are skipped; only named aliases become options.
		foreach (var groupName in re.GetGroupNames().Where(x => !char.IsDigit(x[0])))
		{
			rtn.Options.Set<string>(groupName, groups[groupName].ToString());
		}

		// Remember matched and unmatched parts
		rtn.Caption = tags.Substring(0, cchMatched);
		// The rest after the match, starting at its '/', is kept as the tag.
		rtn.Tag = tags.Substring(cchMatched);

		// Done!
		return rtn;
	}
}
