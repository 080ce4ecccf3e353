/*
 * Converts exceptions thrown while visiting an expression statement into ConversionException
 * tagged with that statement's node.
 */
using System;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	public class ErrorLoggingDepthFirstAstTransform : DepthFirstAstTransform
	{
		public override object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			return WithErrorLoggingOn(expressionStatement, () => VisitChildren(expressionStatement, data));
		}

		protected object WithErrorLoggingOn(AstNode sourceNode, Func<object> action)
		{
			try
			{
				return action();
			}
			catch (ConversionException)
			{
				// An existing ConversionException is rethrown as is, so the innermost node that
				// failed stays recorded.
				throw;
			}
			catch (Exception x)
			{
				throw new ConversionException(sourceNode, x);
			}
		}
	}
}
