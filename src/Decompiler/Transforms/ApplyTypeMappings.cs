using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Replaces each reference to a mapped type (System.Array, ASObject, the primitives) by the type TypeMapper
	/// maps it to. The new node keeps the original annotations, so OrganizeImports still sees
	/// the mapped type and imports its replacement.
	/// </summary>
	class ApplyTypeMappings : DepthFirstAstTransform
	{
		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			Map(simpleType);
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			base.VisitMemberType(memberType, data);
			Map(memberType);
			return null;
		}

		public override object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			// C# keywords become the builtin ActionScript names (double gives Number).
			var typeReference = primitiveType.OptionalTypeReference();
			var builtinName = typeReference == null ? null : TypeMapper.BuiltinActionScriptTypeNameFor(typeReference.FullName);
			if (builtinName != null)
				primitiveType.Keyword = builtinName;
			return null;
		}

		static void Map(AstType type)
		{
			var typeReference = type.OptionalTypeReference();
			if (typeReference == null)
				return;
			var mapped = TypeMapper.MapType(typeReference);
			if (mapped != null)
				type.ReplaceWith(mapped.WithAnnotations(type));
		}
	}
}
