/*
 * Removes the written type of fields and parameters whose metadata definition carries the
 * FlashPlatform EraseTypeAttribute, by setting it to AstType.Null.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseTypeAttributeSupport : DepthFirstAstTransform
	{
		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			var field = fieldDeclaration.Definition();
			// Returning without calling the base visit means nothing inside a field declaration is
			// visited.
			if (!HasEraseTypeAttribute(field)) return null;

			fieldDeclaration.ReturnType = AstType.Null;
			return null;
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			var param = parameterDeclaration.Annotation<ParameterDefinition>();
			if (!HasEraseTypeAttribute(param)) return null;

			parameterDeclaration.Type = AstType.Null;
			return null;
		}

		static bool HasEraseTypeAttribute(ICustomAttributeProvider definition)
		{
			// Parameter declarations without a ParameterDefinition annotation yield null here and
			// keep their type.
			return definition != null && FlashCorlib.HasEraseTypeAttribute(definition);
		}
	}
}
