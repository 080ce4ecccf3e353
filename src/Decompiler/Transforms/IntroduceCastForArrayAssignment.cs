/*
 * Wraps an assignment to an array element in a cast to the assignment's inferred type, but only
 * where an enclosing expression uses the assignment's value. Children are rewritten first. Type
 * inference decides both whether the indexed target is an array and which type the cast names.
 */
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceCastForArrayAssignment : ErrorLoggingDepthFirstAstTransform
	{
#region fields
		readonly TypeInference _typeInference;
#endregion
		
		public IntroduceCastForArrayAssignment(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}
		
		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			base.VisitAssignmentExpression(assignmentExpression, data);
			
			if (!IsAssigningToArray(assignmentExpression))
				return null;
			// An assignment directly under a statement discards its value, so it is left alone;
			// for example, a[i] = x; stays as is, while f(a[i] = x) becomes f((T)(a[i] = x)).
			if (!IsTypeOfExpressionRelevantToParent(assignmentExpression))
				return null;
			
			// A clone is wrapped because the original node still sits at the spot being replaced.
			assignmentExpression.ReplaceWith(CastFor(assignmentExpression.Clone()));
			
			return null;
		}
		
		Expression CastFor(Expression expression)
		{
			return expression.CastTo(TypeOf(expression));
		}
		
		static bool IsTypeOfExpressionRelevantToParent(Expression expression)
		{
			return !(expression.Parent is Statement);
		}
		
		bool IsAssigningToArray(AssignmentExpression expression)
		{
			var indexer = expression.Left as IndexerExpression;
			if (indexer == null) return false;
			
			var type = _typeInference.TypeOf(indexer.Target);
			// A target whose type cannot be inferred is treated as a non-array, so no cast is
			// added.
			if (type == null) return false;
			
			return type.IsArray;
		}
		
		TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}
	}
}
