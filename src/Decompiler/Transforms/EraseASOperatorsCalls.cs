/*
 * Rewrites each invocation whose annotated method FlashCorlib recognises as an operator method
 * into a native ActionScript in or delete expression, choosing the builder by the method's name.
 * Children are visited first, so arguments are already rewritten when they are moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;
using cil2as.Decompiler.Ast;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseASOperatorsCalls : DepthFirstAstTransform
	{
		/// <summary>
		/// Keyed by method name; a recognised method with any other name throws
		/// KeyNotFoundException at the lookup.
		/// </summary>
		private static readonly Dictionary<string, Func<InvocationExpression, Expression>> ActionScriptOperators = new Dictionary<string, Func<InvocationExpression, Expression>> {
			{ "in", In },
			{ "delete", Delete }
		};

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			var method = invocationExpression.Annotation<MethodReference>();
			if (method == null) return null;
			
			if (FlashCorlib.IsASOperatorsMethod(method))
				invocationExpression.ReplaceWith(ActionScriptOperators[method.Name](invocationExpression));
			    
		    return null;
		}

		private static Expression Delete(InvocationExpression expression)
		{
			// Expects exactly one argument, since Single throws otherwise.
			return new DeleteExpression {
				Expression = expression.Arguments.Single().Detach()
			};
		}

		private static Expression In(InvocationExpression expression)
		{
			// The first argument becomes the left operand and the second the right; fewer than two
			// throws.
			var args = expression.Arguments.DetachAll().ToArray();
			return new InExpression {
				Left = args[0],
				Right = args[1]
			};
		}
	}
}
