/*
 * Refuses any member whose ToString text appears as a line in a blacklist file and accepts
 * everything else.
 */
using System.Linq;
using Mono.Cecil;
using System.Collections.Generic;
using System.IO;

namespace cil2as.Configuration
{
	public class BlacklistMemberDefinitionFilter : IMemberDefinitionFilter
	{
		private readonly HashSet<string> _blacklist;

		public static BlacklistMemberDefinitionFilter FromFile(string blacklistFile)
		{
			// Blank and whitespace-only lines are skipped, but kept lines are stored untrimmed, so
			// any surrounding spaces must match the member text exactly.
			var values =(from line in File.ReadAllLines(blacklistFile)
							let trimmedLine = line.Trim()
							where trimmedLine.Length > 0
							select line);
			return new BlacklistMemberDefinitionFilter(values);
	    }
		
		private BlacklistMemberDefinitionFilter(IEnumerable<string> blacklist)
		{
			_blacklist = new HashSet<string>(blacklist);
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			// Matching is an exact, case-sensitive set lookup on the member's ToString form.
			if (_blacklist.Contains(member.ToString()))
				return FilteringResult.Refused("it has been blacklisted");
			return FilteringResult.Accepted;
		}
	}
}
