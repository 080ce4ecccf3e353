/*
 * Appends to, or prepends into, an NRefactory BlockStatement, building statements from expressions
 * through the ExpressionExtensions helpers. WithStatement and WithStatements return the same block
 * they change, so a block can be filled inside one expression.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
	static class BlockStatementExtensions
	{
		public static void AddRange(this BlockStatement block, IEnumerable<Statement> range)
		{
			foreach (var statement in range)
				block.Add(statement);
		}

		public static void AddReturnStatement(this BlockStatement block, Expression expression)
		{
			block.Add(expression.Return());
		}

		public static void AddAssignment(this BlockStatement block, Expression lhs, Expression rhs)
		{
			block.Add(lhs.Assign(rhs));
		}

		/// <summary>
		/// Wraps the expression in an ExpressionStatement so it can be placed at the front.
		/// </summary>
		public static void InsertFirst(this BlockStatement block, Expression expression)
		{
			InsertFirst(block, expression.ToStatement());
		}
		
		public static void InsertFirst(this BlockStatement block, Statement statement)
		{
			// InsertChildBefore needs an existing anchor, so an empty block falls back to Add;
			// either way the statement ends up first.
			var first = block.FirstChild;
			
			if (first != null)
				block.InsertChildBefore(first, statement, BlockStatement.StatementRole);
			else 
				block.Add(statement);
		}

		public static bool IsEmpty(this BlockStatement block)
		{
			return block.Statements.Count == 0;
		}

		public static BlockStatement WithStatements(this BlockStatement block, IEnumerable<Statement> statements)
		{
			block.AddRange(statements);
			return block;
		}

		public static BlockStatement WithStatement(this BlockStatement block, Statement statement)
		{
			block.Add(statement);
			return block;
		}
	}
}
