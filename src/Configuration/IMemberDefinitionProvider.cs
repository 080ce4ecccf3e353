using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// The types to convert, and the filter that decides which of their members are converted.
	/// </summary>
	public interface IMemberDefinitionProvider
	{
		IEnumerable<TypeDefinition> Types { get; }

		FilteringResult IsProvided(IMemberDefinition memberDefinition);
	}
}
