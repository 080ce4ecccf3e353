/*
 * Builds syntax-tree expressions that call static members of UnityEngine.Marshalling.Marshaller,
 * such as a SizeOfStrings call on a given argument.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	static class MarshallerMembers
	{
		private static AstType Marshaller()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("UnityEngine.Marshalling", "Marshaller", false);
		}
		public static Expression SizeOfStrings(Expression argument)
		{
			return Marshaller().Invoke("SizeOfStrings", argument);
		}
	}
}
