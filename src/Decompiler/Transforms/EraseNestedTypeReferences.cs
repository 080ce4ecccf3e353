/*
 * Replaces every member type reference with the ActionScript type built for it, and throws
 * InvalidOperationException if the referenced type is not nested.
 */
using System;
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class EraseNestedTypeReferences : DepthFirstAstTransform
	{
		public override object VisitMemberType(MemberType type, object data)
		{
			var typeReference = type.MandatoryTypeReference();
			if (!typeReference.IsNested) throw new InvalidOperationException();

			type.ReplaceWith(ActionScriptAstNodeBuilder.AstTypeFor(typeReference));
			return null;
		}
	}
}
