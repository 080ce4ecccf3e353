/*
 * Decorator filter that refuses any type whose full name is not listed. It passes every other
 * member, and every listed type, on to the wrapped filter.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Configuration
{
    public class WhitelistFilter : MemberDefinitionFilterDecorator
    {
        private readonly string[] _whiteList;

        public WhitelistFilter(IMemberDefinitionFilter @delegate, IEnumerable<string> whiteList) : base(@delegate)
        {
            // Reflection separates nested types with '+' and Cecil with '/', so "Ns.Outer+Inner"
            // becomes "Ns.Outer/Inner" to match FullName.
            _whiteList = whiteList.Select(reflectionName => reflectionName.Replace('+', '/')).ToArray();
        }


        public override FilteringResult Filter(IMemberDefinition member)
        {
            var type = member as TypeDefinition;
            if (type != null && !_whiteList.Contains(type.FullName))
                return FilteringResult.Refused("is not in the white list.");

            return base.Filter(member);
        }
    }
}
