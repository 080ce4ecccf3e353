/*
 * Removes the type qualifier from references like T.Member when T resolves to the type declaration
 * being visited, leaving just the member name as an identifier. _enclosingType follows the
 * innermost type declaration and is saved and restored around nested types, so each type body is
 * compared against its own definition.
 */
using System;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class RemoveEnclosingTypeReferences : DepthFirstAstTransform
	{
		/// <summary>
		/// The innermost type being visited, or null outside any type.
		/// </summary>
		TypeDefinition _enclosingType;

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// A rewritten reference is not descended into, because its target is only a type
			// reference.
			if (ReferencedMemberIsDeclaredInEnclosingTypeHierarchy(memberReferenceExpression))
				RemoveTypeReferenceOf(memberReferenceExpression);
			else
				base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			return null;
		}

		bool ReferencedMemberIsDeclaredInEnclosingTypeHierarchy(MemberReferenceExpression memberReferenceExpression)
		{
			if (_enclosingType == null) return false;
			var declaringType = DeclaringTypeOf(memberReferenceExpression);
			// Targets that are not types, and types reported by IsFake, keep their qualifier.
			if (declaringType == null || declaringType.IsFake()) return false;
			// Only an exact match with the innermost type counts; a nested type referring to an
			// outer type's member keeps the qualifier.
			return _enclosingType == declaringType.Resolve();
		}

		static TypeReference DeclaringTypeOf(MemberReferenceExpression memberReferenceExpression)
		{
			var expression = memberReferenceExpression.Target as TypeReferenceExpression;
			// Targets such as this.x or obj.x are not type references and yield null.
			return expression == null ? null : expression.Type.OptionalTypeReference();
		}

		static void RemoveTypeReferenceOf(MemberReferenceExpression memberReferenceExpression)
		{
			memberReferenceExpression.ReplaceWith(
				memberReferenceExpression.MemberName.ToIdentifier().WithAnnotations(memberReferenceExpression));
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var enclosingType = _enclosingType;

			_enclosingType = typeDeclaration.Definition();
			try
			{
				return base.VisitTypeDeclaration(typeDeclaration, data);
			}
			finally
			{
				_enclosingType = enclosingType;
			}
		}
	}
}
