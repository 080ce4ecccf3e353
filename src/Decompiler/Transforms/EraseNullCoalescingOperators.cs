/*
 * Rewrites every C# null-coalescing expression `a ?? b` into a conditional that compares the left
 * operand with the default value of its inferred type. When the left operand carries neither a
 * local-variable nor a field annotation, its value is stored once in a new variable declared just
 * before the enclosing statement. Otherwise the left operand is cloned and read twice.
 */
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseNullCoalescingOperators : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public EraseNullCoalescingOperators(TypeInference typeInference) => _typeInference = typeInference;

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			// Children are visited first, so any `??` nested inside either operand has already
			// been rewritten before this node is replaced.
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);

			if (binaryOperatorExpression.Operator != BinaryOperatorType.NullCoalescing) return null;
			
			var lhs = binaryOperatorExpression.Left;
			var rhs = binaryOperatorExpression.Right;
			// The default value to compare against is built from the left operand's type as
			// reported by the injected TypeInference.
			var defaultValue = DefaultValueBuilder.DefaultValueFor(TypeOf(lhs));
			if (RequiresVariable(lhs))
			{
				var variable = UniqueVariableFor(lhs);
				// Produces `(v = lhs) != default ? v : rhs`, so a call on the left runs only once.
				binaryOperatorExpression.ReplaceWith(variable.Reference().Assign(lhs.Detach()).NotEqual(defaultValue).Conditional(variable.Reference(), rhs.Detach()));
			}
			else
			{
				// Produces `lhs != default ? lhs : rhs`; the detached node goes into the
				// comparison and a clone fills the true branch.
				binaryOperatorExpression.ReplaceWith(lhs.Detach().NotEqual(defaultValue).Conditional(lhs.Clone(), rhs.Detach()));
			}
			return null;
		}

		private VariableDeclarationStatement UniqueVariableFor(Expression lhs)
		{
			// The declaration has no initializer, because the assignment happens inside the
			// rewritten conditional; its name comes from the enclosing method's UniqueName.
			var variable = new VariableDeclarationStatement(AstTypeFor(TypeOf(lhs)), UniqueVariableNameFor(lhs), null);
			var statement = lhs.Enclosing<Statement>();
			// Inserting with BlockStatement.StatementRole assumes the enclosing statement's parent
			// is a block.
			statement.Parent.InsertChildBefore(statement, variable, BlockStatement.StatementRole);
			return variable;
		}

		TypeReference TypeOf(Expression lhs)
		{
			return _typeInference.TypeOf(lhs);
		}

		static string UniqueVariableNameFor(Expression lhs)
		{
			return lhs.EnclosingMethod().UniqueName();
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		static bool RequiresVariable(Expression lhs)
		{
			// Only locals and field reads are repeated as they stand; any other expression would
			// be evaluated twice.
			return lhs.Annotation<ILVariable>() == null && lhs.Annotation<FieldReference>() == null;
		}
	}
}
