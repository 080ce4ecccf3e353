using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// A JavaScript variable holds undefined until it is assigned, whatever its C# type, so every
	/// type gets its C# default written out: value types the value DefaultValueBuilder builds
	/// (false, 0, a new struct, the enum's default), every other type null, generic parameters
	/// and by-refs included.
	/// </summary>
	class JavaScriptDefaultValueProvider : IDefaultValueProvider
	{
		public Expression DefaultValueFor(TypeReference type)
		{
			if (type.IsValueType)
				return DefaultValueBuilder.DefaultValueFor(type);
			return new NullReferenceExpression().WithTypeInformation(type);
		}
	}
}
