/*
 * Base for filters that wrap another filter: it forwards every call to the wrapped one, and
 * subclasses override Filter and call base to reach it.
 */
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class MemberDefinitionFilterDecorator : IMemberDefinitionFilter
	{
		private readonly IMemberDefinitionFilter _delegate;
		
		protected MemberDefinitionFilterDecorator(IMemberDefinitionFilter @delegate)
		{
			_delegate = @delegate;
		}

		public virtual FilteringResult Filter(IMemberDefinition member)
		{
			return _delegate.Filter(member);
		}
	}
}
