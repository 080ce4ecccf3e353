/*
 * Defines the one-method contract every member filter implements. It also provides two fixed
 * filters, one that accepts everything and one that refuses everything, each exposed as a shared
 * Default instance because they hold no state.
 */
using Mono.Cecil;

namespace cil2as.Configuration
{
	public interface IMemberDefinitionFilter
	{
		FilteringResult Filter(IMemberDefinition member);
	}

	public class AnyMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new AnyMemberDefinitionFilter();
		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Accepted;
		}
	}

	public class NoMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new NoMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Refused("all definitions are refused by default");
		}
	}
}
