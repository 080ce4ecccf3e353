/*
 * Replaces each operator declaration with an ordinary method declaration named after its metadata
 * method, such as op_Addition. Body, parameters, return type and modifiers are moved across, and
 * the MethodDefinition annotation is kept. This matches call sites that RecoverOperatorMethods
 * builds from the same method name.
 */
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class ReplaceOperatorsByMethods : DepthFirstAstTransform
	{
		public override object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
		{
			base.VisitOperatorDeclaration(operatorDeclaration, data);

			var method = operatorDeclaration.Annotation<MethodDefinition>();
			// The method name comes from metadata, so a node without the annotation is reported as
			// an error.
			if (method == null) throw Errors.Unexpected(operatorDeclaration, "MethodDefinition missing from node.");

			var methodDeclaration = new MethodDeclaration
			{
				Name = method.Name,
				Body = operatorDeclaration.Body.Detach(),
				Modifiers = operatorDeclaration.Modifiers,
				ReturnType = operatorDeclaration.ReturnType.Detach()
			};
			// Parameters are detached first, because a node can belong to only one parent.
			methodDeclaration.Parameters.AddRange(operatorDeclaration.Parameters.DetachAll());
			methodDeclaration.AddAnnotation(method);
			operatorDeclaration.ReplaceWith(methodDeclaration);
			return null;
		}
	}
}
