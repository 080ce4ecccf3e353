/*
 * Erases delegates from the tree. Delegate declarations are deleted, and `new D(m)` allocations of
 * a delegate type collapse to their first argument. Fields of delegate type are dropped when their
 * definition is compiler generated. Attribute sections are not walked at all.
 */
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class EraseDelegates : DepthFirstAstTransform
	{
		public override object VisitDelegateDeclaration (DelegateDeclaration delegateDeclaration, object data)
		{
			delegateDeclaration.Remove();
			return null;
		}
		
		public override object VisitObjectCreateExpression (ObjectCreateExpression objectCreateExpression, object data)
		{
			base.VisitObjectCreateExpression(objectCreateExpression, data);
			
			var type = objectCreateExpression.Type.OptionalTypeReference();
			if (type == null || !type.IsDelegate())
				return null;
			
			// Remove delegate allocation: replace `new MyAction(somemethod)` with somemethod:
			objectCreateExpression.ReplaceWith(objectCreateExpression.Arguments.First().Detach());
			return null;
		}
		
		public override object VisitFieldDeclaration (FieldDeclaration fieldDeclaration, object data)
		{
			// Non-delegate fields, and delegate fields that are not compiler generated, get the
			// normal walk.
			if (!fieldDeclaration.ReturnType.IsDelegate())
				return base.VisitFieldDeclaration(fieldDeclaration, data);
			
			var field = fieldDeclaration.Definition();
			if (field != null && field.IsCompilerGenerated())
			{
				// A compiler-generated delegate field is detached without visiting its
				// initializer.
				fieldDeclaration.Detach();
				return null;
			}
			
			return base.VisitFieldDeclaration(fieldDeclaration, data);
		}
		
		public override object VisitAttribute (Attribute attribute, object data)
		{
			return null; // don't walk into attribute sections
		}
	}
}
