/*
 * Declares an empty public class with no members and no behavior.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public class ImplementDeserializationSupportAnnotation
	{
	}
}
