/*
 * Passes each type to DefaultValueBuilder as it is, with no cases of its own.
 */
using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	class ActionScriptDefaultValueProvider : IDefaultValueProvider
	{
		public Expression DefaultValueFor(TypeReference type)
		{
			return DefaultValueBuilder.DefaultValueFor(type);
		}
	}
}
