/*
 * Builds T.SizeOf member access expressions for a struct type, given either as a metadata
 * TypeReference, converted with ActionScriptAstNodeBuilder, or as an AstType.
 */
using cil2as.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	static class StructMarshallingNodeBuilder
	{
		public static MemberReferenceExpression SizeOf(TypeReference structType)
		{
			return SizeOf(ActionScriptAstNodeBuilder.AstTypeFor(structType));
		}

		public static MemberReferenceExpression SizeOf(AstType type)
		{
			// The type is cloned so that the caller's node is not given a new parent.
			return type.Clone().Member("SizeOf");
		}
	}
}
