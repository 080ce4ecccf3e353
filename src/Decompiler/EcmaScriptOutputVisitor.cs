/*
 * Walks an NRefactory C# syntax tree and writes ECMAScript-style source text (packages, imports,
 * typed declarations, `function` literals) through the writer methods inherited from
 * CodeGenerator. Each visit method writes the text for one node, recursing into children through
 * Visit, and returns null. Node kinds with no counterpart in the output throw through
 * UnexpectedNode. Abstract members let subclasses decide how identifiers, member references, array
 * creation, composed types, type and field declarations, methods and declared types are written.
 * Parentheses come from each node's parent and role in RequiresParenthesis, not from operator
 * precedence. Blocks use the NoNewLineAfterBlock sentinel, passed as visitor data, to keep `else`
 * and `catch` on the line that closes the previous block.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler;
using cil2as.Extensions;
using Cecil=Mono.Cecil;

using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;


namespace cil2as.Decompiler
{
	abstract class EcmaScriptOutputVisitor : CodeGenerator, IAstVisitor<object, object>, RawTextExpression.Visitor, ListLiteralExpression.Visitor, ObjectLiteralExpression.Visitor
	{
		/// <summary>
		/// Sentinel compared by reference in VisitBlockStatement. If/else and try pass it as data
		/// so the closed block is not followed by a line break, and "else " or "catch" continues on
		/// the same line.
		/// </summary>
		static readonly object NoNewLineAfterBlock = new object();

		/// <summary>
		/// Marker operator value with no token of its own in this class.
		/// VisitBinaryOperatorExpression writes the word "in" for it instead of asking NRefactory
		/// for a symbol.
		/// </summary>
		internal const BinaryOperatorType InOperator = (BinaryOperatorType)66;

		/// <summary>
		/// Marker operator value that WriteOperatorFor turns into "delete ". It shares the number
		/// used by InOperator, but the two live in different enums, so they cannot be confused.
		/// </summary>
		internal const UnaryOperatorType DeleteOperator = (UnaryOperatorType)66;

		/// <summary>
		/// A bare anonymous method throws here. Only one wrapped in a cast is written, because
		/// VisitCastExpression supplies the cast's type for the function literal.
		/// </summary>
		object IAstVisitor<object, object>.VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			return UnexpectedNode(anonymousMethodExpression);
		}

		public abstract object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data);

		public abstract object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data);

		public abstract object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data);

		/// <summary>
		/// Writes the elements as a bracketed list, e.g. new[] { 1, 2 } becomes "[1, 2]".
		/// </summary>
		object IAstVisitor<object, object>.VisitArrayInitializerExpression(ArrayInitializerExpression arrayInitializerExpression, object data)
		{
			Write("[");
			WriteCommaSeparatedListOf(arrayInitializerExpression.Elements);
			Write("]");

			return null;
		}

		object IAstVisitor<object, object>.VisitAsExpression(AsExpression asExpression, object data)
		{
			WriteAsExpression(asExpression, asExpression.Expression, asExpression.Type);

			return null;
		}

		/// <summary>
		/// Keeps the C# operator token as is, e.g. "x += 1". RequiresParenthesis wraps the
		/// assignment when it is the condition of a ?: expression, and leaves it bare as an
		/// expression statement.
		/// </summary>
		object IAstVisitor<object, object>.VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			ParenthesizeExpressionIfNeeded(assignmentExpression, delegate
			{
				Visit(assignmentExpression.Left);
				Write(" ");
				Write(AssignmentExpression.GetOperatorRole(assignmentExpression.Operator));
				Write(" ");
				Visit(assignmentExpression.Right);
			});

			return null;
		}

		/// <summary>
		/// A base reference becomes the `super` keyword.
		/// </summary>
		object IAstVisitor<object, object>.VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression, object data)
		{
			Write("super");
			
			return null;
		}

		/// <summary>
		/// Post-increment and post-decrement put the operator after the operand ("i++"). Every
		/// other operator goes before it ("-x", "!x", "delete x").
		/// </summary>
		object IAstVisitor<object, object>.VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			ParenthesizeExpressionIfNeeded(unaryOperatorExpression, delegate
											                        	{
																			switch (unaryOperatorExpression.Operator)
																			{
																				case UnaryOperatorType.PostIncrement:
																				case UnaryOperatorType.PostDecrement:
																					Visit(unaryOperatorExpression.Expression);
																					WriteOperatorFor(unaryOperatorExpression);
																					break;
																				default:
																					WriteOperatorFor(unaryOperatorExpression);
																					Visit(unaryOperatorExpression.Expression);
																					break;
																			}
																		});
			
			return null;
		}

		/// <summary>
		/// Operator symbols come from NRefactory's token table, e.g. Add gives "+". InOperator has
		/// no entry there, so "in" is substituted and yields "key in obj".
		/// </summary>
		object IAstVisitor<object, object>.VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			WriteInfix(
				binaryOperatorExpression,
				binaryOperatorExpression.Left,
				binaryOperatorExpression.Operator != InOperator ? GetOperatorSymbol(binaryOperatorExpression.Operator) : "in",
				binaryOperatorExpression.Right);
			return null;
		}

		/// <summary>
		/// Checks run in this order: a wrapped anonymous method becomes a function literal; a cast
		/// carrying the direct-cast annotation becomes "T(x)"; any other cast becomes "x as T".
		/// </summary>
		object IAstVisitor<object, object>.VisitCastExpression(CastExpression castExpression, object data)
		{
			var anonymousMethodExpression = castExpression.Expression as AnonymousMethodExpression;
			if (anonymousMethodExpression != null)
			{
				// The cast's target type is written after the parameter list through
				// WriteDeclaredType, in the function literal's return-type position.
				WriteAnonymousMethodExpression(anonymousMethodExpression, castExpression.Type);
				return null;
			}

			if (IsDirectCastExpression(castExpression))
				WriteDirectCastExpression(castExpression.Expression, castExpression.Type);
			else
				WriteAsExpression(castExpression, castExpression.Expression, castExpression.Type);

			return null;
		}

		/// <summary>
		/// Writes "c ? a : b". An assignment used as the condition is parenthesized by
		/// RequiresParenthesis.
		/// </summary>
		object IAstVisitor<object, object>.VisitConditionalExpression(ConditionalExpression conditionalExpression, object data)
		{
			ParenthesizeExpressionIfNeeded(conditionalExpression, delegate
			                                                      	{
																		Visit(conditionalExpression.Condition);
																		Write(" ? ");
																		Visit(conditionalExpression.TrueExpression);
																		Write(" : ");
																		Visit(conditionalExpression.FalseExpression);
			                                                      	});

			return null;
		}

		object IAstVisitor<object, object>.VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			return UnexpectedNode(defaultValueExpression);
		}

		/// <summary>
		/// For ref and out arguments only the inner expression is written. The direction keyword
		/// has no counterpart and is dropped.
		/// </summary>
		object IAstVisitor<object, object>.VisitDirectionExpression(DirectionExpression directionExpression, object data)
		{
			Visit(directionExpression.Expression);

			return null;
		}

		/// <summary>
		/// Multi-argument indexers are written comma separated inside a single pair of brackets,
		/// e.g. "t[a, b]".
		/// </summary>
		object IAstVisitor<object, object>.VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			Visit(indexerExpression.Target);
			Write("[");
			WriteCommaSeparatedListOf(indexerExpression.Arguments);
			Write("]");
			return null;
		}

		object IAstVisitor<object, object>.VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			Visit(invocationExpression.Target);
			// The argument list is parenthesized even when empty, giving "f()".
			WriteParenthesizedCommaSeparatedListOf(invocationExpression.Arguments);
			return null;
		}

		object IAstVisitor<object, object>.VisitIsExpression(IsExpression isExpression, object data)
		{
			// Same layout and parenthesization as a binary operator, giving "x is T".
			WriteInfix(isExpression, isExpression.Expression, "is", isExpression.Type);
			return null;
		}

		object IAstVisitor<object, object>.VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
		{
			return UnexpectedNode(lambdaExpression);
		}

		object IAstVisitor<object, object>.VisitNamedArgumentExpression(NamedArgumentExpression namedArgumentExpression, object data)
		{
			return UnexpectedNode(namedArgumentExpression);
		}

		object IAstVisitor<object, object>.VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
		{
			Write("null");
			return null;
		}

		/// <summary>
		/// Writes "new T(args)". The type is visited as a node, so a generic type gets the
		/// ".&lt;...&gt;" form from VisitSimpleType.
		/// </summary>
		object IAstVisitor<object, object>.VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			Write("new ");
			Visit(objectCreateExpression.Type);
			WriteParenthesizedCommaSeparatedListOf(objectCreateExpression.Arguments);
			return null;
		}

		/// <summary>
		/// Parentheses already present in the tree are always written, whatever RequiresParenthesis
		/// would decide.
		/// </summary>
		object IAstVisitor<object, object>.VisitParenthesizedExpression(ParenthesizedExpression parenthesizedExpression, object data)
		{
			Write("(");
			Visit(parenthesizedExpression.Expression);
			Write(")");
			return null;
		}

		object IAstVisitor<object, object>.VisitPointerReferenceExpression(PointerReferenceExpression pointerReferenceExpression, object data)
		{
			return UnexpectedNode(pointerReferenceExpression);
		}

		/// <summary>
		/// Strings are escaped and quoted with no parentheses. Other literals are parenthesized
		/// only when they are the target of a member reference, e.g. "(1).x", because an unwrapped
		/// "1.x" would lex the dot as part of the number.
		/// </summary>
		object IAstVisitor<object, object>.VisitPrimitiveExpression(PrimitiveExpression primitiveExpression, object data)
		{
			var value = primitiveExpression.Value;
			var s = value as string;
			if (s != null)
			{
				WriteLiteralString(s);
				return null;
			}

			ParenthesizeIf(IsTargetOfMemberReference(primitiveExpression), delegate
			{
				if (value is bool)
				{
					// Written explicitly because bool.ToString would give "True"/"False".
					Write(!(bool) value ? "false" : "true");
				}
				else if (value is char)
				{
					// A char is written as its numeric code, e.g. 'A' becomes 65, not as a
					// one-character string.
					Write(((int)(char)value).ToString(CultureInfo.InvariantCulture));
				}
				else
				{
					// Numbers are formatted with the invariant culture so 1.5 is always written
					// with a dot, whatever the current culture's decimal separator.
					var formattable = value as IFormattable;
					if (formattable != null)
					{
						Write(formattable.ToString(null, CultureInfo.InvariantCulture));
					}
					else
						Write(value.ToString());
				}
			});

			return null;
		}

		object IAstVisitor<object, object>.VisitSizeOfExpression(SizeOfExpression sizeOfExpression, object data)
		{
			return UnexpectedNode(sizeOfExpression);
		}

		object IAstVisitor<object, object>.VisitStackAllocExpression(StackAllocExpression stackAllocExpression, object data)
		{
			return UnexpectedNode(stackAllocExpression);
		}

		object IAstVisitor<object, object>.VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			Write("this");
			return null;
		}

		object IAstVisitor<object, object>.VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			Visit(typeOfExpression.Type);

			return null;
		}

		object IAstVisitor<object, object>.VisitTypeReferenceExpression(TypeReferenceExpression typeReferenceExpression, object data)
		{
			Visit(typeReferenceExpression.Type);

			return null;
		}

		object IAstVisitor<object, object>.VisitUncheckedExpression(UncheckedExpression uncheckedExpression, object data)
		{
			Visit(uncheckedExpression.Expression);

			return null;
		}

		/// <summary>
		/// LINQ query syntax has no counterpart, so every query clause below throws as well.
		/// </summary>
		object IAstVisitor<object, object>.VisitQueryExpression(QueryExpression queryExpression, object data)
		{
			return UnexpectedNode(queryExpression);
		}

		object IAstVisitor<object, object>.VisitQueryContinuationClause(QueryContinuationClause queryContinuationClause, object data)
		{
			return UnexpectedNode(queryContinuationClause);
		}

		object IAstVisitor<object, object>.VisitQueryFromClause(QueryFromClause queryFromClause, object data)
		{
			return UnexpectedNode(queryFromClause);
		}

		object IAstVisitor<object, object>.VisitQueryLetClause(QueryLetClause queryLetClause, object data)
		{
			return UnexpectedNode(queryLetClause);
		}

		object IAstVisitor<object, object>.VisitQueryWhereClause(QueryWhereClause queryWhereClause, object data)
		{
			return UnexpectedNode(queryWhereClause);
		}

		object IAstVisitor<object, object>.VisitQueryJoinClause(QueryJoinClause queryJoinClause, object data)
		{
			return UnexpectedNode(queryJoinClause);
		}

		object IAstVisitor<object, object>.VisitQueryOrderClause(QueryOrderClause queryOrderClause, object data)
		{
			return UnexpectedNode(queryOrderClause);
		}

		object IAstVisitor<object, object>.VisitQueryOrdering(QueryOrdering queryOrdering, object data)
		{
			return UnexpectedNode(queryOrdering);
		}

		object IAstVisitor<object, object>.VisitQuerySelectClause(QuerySelectClause querySelectClause, object data)
		{
			return UnexpectedNode(querySelectClause);
		}

		object IAstVisitor<object, object>.VisitQueryGroupClause(QueryGroupClause queryGroupClause, object data)
		{
			return UnexpectedNode(queryGroupClause);
		}

		object IAstVisitor<object, object>.VisitAttribute(ICSharpCode.NRefactory.CSharp.Attribute attribute, object data)
		{
			return UnexpectedNode(attribute);
		}

		object IAstVisitor<object, object>.VisitAttributeSection(AttributeSection attributeSection, object data)
		{
			return UnexpectedNode(attributeSection);
		}

		object IAstVisitor<object, object>.VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration, object data)
		{
			return UnexpectedNode(delegateDeclaration);
		}

		object IAstVisitor<object, object>.VisitUsingAliasDeclaration(UsingAliasDeclaration usingAliasDeclaration, object data)
		{
			return UnexpectedNode(usingAliasDeclaration);
		}

		/// <summary>
		/// When there is an else branch, the true branch is visited with NoNewLineAfterBlock so a
		/// block ends on the same line as "else ". Without an else, the branch is visited normally
		/// and ends its line.
		/// </summary>
		object IAstVisitor<object, object>.VisitIfElseStatement(IfElseStatement ifElseStatement, object data)
		{
			Write("if (");
			Visit(ifElseStatement.Condition);
			Write(") ");
			var falseStatement = ifElseStatement.FalseStatement;
			if (!falseStatement.IsNull)
			{
				ifElseStatement.TrueStatement.AcceptVisitor(this, NoNewLineAfterBlock);
				Write("else ");
				Visit(falseStatement);
			}
			else
				Visit(ifElseStatement.TrueStatement);

			return null;
		}

		object IAstVisitor<object, object>.VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			// Only the sentinel reference suppresses the line break. Visit always passes null, so
			// blocks reached that way end with a newline.
			WriteBlockOf(blockStatement.Statements, data != NoNewLineAfterBlock);

			return null;
		}

		object IAstVisitor<object, object>.VisitBreakStatement(BreakStatement breakStatement, object data)
		{
			WriteLine("break;");
			return null;
		}

		object IAstVisitor<object, object>.VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
			// Unlike the other unsupported kinds, this throws InvalidOperationException directly
			// rather than going through UnexpectedNode.
			throw new InvalidOperationException();
		}

		object IAstVisitor<object, object>.VisitCheckedStatement(CheckedStatement checkedStatement, object data)
		{
			// The body's statements are written inline, without braces, so the overflow check is
			// dropped and only the statements remain.
			foreach (var statement in checkedStatement.Body)
				Visit(statement);

			return null;
		}

		object IAstVisitor<object, object>.VisitContinueStatement(ContinueStatement continueStatement, object data)
		{
			WriteLine("continue;");
			return null;
		}

		object IAstVisitor<object, object>.VisitDoWhileStatement(DoWhileStatement doWhileStatement, object data)
		{
			Write("do ");
			Visit(doWhileStatement.EmbeddedStatement);
			// "while (" is written straight after whatever the embedded statement ended with,
			// followed by the condition and ");".
			Write("while (");
			Visit(doWhileStatement.Condition);
			WriteLine(");");
			return null;
		}

		object IAstVisitor<object, object>.VisitEmptyStatement(EmptyStatement emptyStatement, object data)
		{
			return UnexpectedNode(emptyStatement);
		}

		object IAstVisitor<object, object>.VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			Visit(expressionStatement.Expression);
			// The semicolon is added only for statements in a block or embedded position. An
			// expression statement used as a for-loop initializer or iterator gets none, so the
			// loop header stays "for (i = 0; i < n; i++)".
			EndStatement(expressionStatement);
			return null;
		}

		object IAstVisitor<object, object>.VisitFixedStatement(FixedStatement fixedStatement, object data)
		{
			return UnexpectedNode(fixedStatement);
		}

		object IAstVisitor<object, object>.VisitForeachStatement(ForeachStatement foreachStatement, object data)
		{
			// Writes "for each (var name", then the declared type, then " in expr)". No space
			// follows the closing parenthesis, unlike for and while.
			Write("for each (");
			WriteVariableDeclaration(foreachStatement.VariableName, foreachStatement.VariableType);
			Write(" in ");
			Visit(foreachStatement.InExpression);
			Write(")");
			Visit(foreachStatement.EmbeddedStatement);
			return null;
		}

		object IAstVisitor<object, object>.VisitForStatement(ForStatement forStatement, object data)
		{
			Write("for (");
			// Initializers and iterators are statements whose role is neither StatementRole nor
			// EmbeddedStatement. EndStatement therefore writes no ";" for them, and the commas
			// here separate them.
			WriteCommaSeparatedListOf(forStatement.Initializers);
			Write("; ");
			Visit(forStatement.Condition);
			Write("; ");
			WriteCommaSeparatedListOf(forStatement.Iterators);
			Write(") ");
			Visit(forStatement.EmbeddedStatement);
			return null;
		}

		object IAstVisitor<object, object>.VisitGotoCaseStatement(GotoCaseStatement gotoCaseStatement, object data)
		{
			return UnexpectedNode(gotoCaseStatement);
		}

		object IAstVisitor<object, object>.VisitGotoDefaultStatement(GotoDefaultStatement gotoDefaultStatement, object data)
		{
			return UnexpectedNode(gotoDefaultStatement);
		}

		object IAstVisitor<object, object>.VisitGotoStatement(GotoStatement gotoStatement, object data)
		{
			// The label name is written verbatim in both goto and label statements, so the two
			// always match.
			WriteLine("goto {0};", gotoStatement.Label);
			return null;
		}

		object IAstVisitor<object, object>.VisitLabelStatement(LabelStatement labelStatement, object data)
		{
			WriteLine("{0}:", labelStatement.Label);
			return null;
		}

		object IAstVisitor<object, object>.VisitLockStatement(LockStatement lockStatement, object data)
		{
			return UnexpectedNode(lockStatement);
		}

		object IAstVisitor<object, object>.VisitReturnStatement(ReturnStatement returnStatement, object data)
		{
			Write("return");
			var expression = returnStatement.Expression;
			// A return with no value is written as "return;".
			if (!expression.IsNull)
			{
				Write(" ");
				Visit(expression);
			}
			WriteLine(";");
			return null;
		}

		object IAstVisitor<object, object>.VisitSwitchStatement(SwitchStatement switchStatement, object data)
		{
			Write("switch (");
			Visit(switchStatement.Expression);
			Write(") ");
			// The switch sections form the body of one block after "switch (expr) ".
			WriteBlockOf(switchStatement.SwitchSections);
			return null;
		}

		object IAstVisitor<object, object>.VisitSwitchSection(SwitchSection switchSection, object data)
		{
			// Case labels stay at the block's indentation. The section's statements are indented
			// one level deeper and then restored.
			Visit(switchSection.CaseLabels);
			Indent();
			Visit(switchSection.Statements);
			Dedent();
			return null;
		}

		object IAstVisitor<object, object>.VisitCaseLabel(CaseLabel caseLabel, object data)
		{
			var expression = caseLabel.Expression;
			// A label without an expression is the default label.
			if (expression.IsNull)
			{
				WriteLine("default:");
				return null;
			}

			Write("case ");
			Visit(expression);
			WriteLine(":");
			return null;
		}

		object IAstVisitor<object, object>.VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
			Write("throw ");
			Visit(throwStatement.Expression);
			WriteLine(";");
			return null;
		}

		object IAstVisitor<object, object>.VisitTryCatchStatement(TryCatchStatement tryCatchStatement, object data)
		{
			Write("try ");
			// The try block is visited with NoNewLineAfterBlock so the first catch (or finally)
			// follows the closing brace on the same line.
			tryCatchStatement.TryBlock.AcceptVisitor(this, NoNewLineAfterBlock);
			Visit(tryCatchStatement.CatchClauses);
			var finallyBlock = tryCatchStatement.FinallyBlock;
			if (!finallyBlock.IsNull)
			{
				Write("finally ");
				// BlockStatement is also a sequence of statements. The cast selects
				// Visit(AstNode), so the block is visited as a single node and keeps its braces
				// instead of being visited statement by statement.
				Visit((AstNode)finallyBlock);
			}
			return null;
		}

		object IAstVisitor<object, object>.VisitCatchClause(CatchClause catchClause, object data)
		{
			Write("catch (");
			// A catch clause without a variable still needs a name in the output, so "_" is used,
			// e.g. "catch (_" followed by the declared type.
			Write(!string.IsNullOrEmpty(catchClause.VariableName) ? catchClause.VariableName : "_");
			WriteDeclaredType(catchClause.Type);
			Write(") ");
			Visit((AstNode)catchClause.Body);
			return null;
		}

		object IAstVisitor<object, object>.VisitUncheckedStatement(UncheckedStatement uncheckedStatement, object data)
		{
			// The statements of an unchecked block are written inline without the enclosing
			// braces.
			Visit(uncheckedStatement.Body.Statements);
			return null;
		}

		object IAstVisitor<object, object>.VisitUnsafeStatement(UnsafeStatement unsafeStatement, object data)
		{
			return UnexpectedNode(unsafeStatement);
		}

		object IAstVisitor<object, object>.VisitUsingStatement(UsingStatement usingStatement, object data)
		{
			return UnexpectedNode(usingStatement);
		}

		object IAstVisitor<object, object>.VisitVariableDeclarationStatement(VariableDeclarationStatement node, object data)
		{
			// Exactly one declarator is required: Single throws for a declaration such as "int a,
			// b;" as well as for an empty list.
			WriteVariable(node.Variables.Single(), node.Type);
			EndStatement(node);
			return null;
		}

		object IAstVisitor<object, object>.VisitWhileStatement(WhileStatement whileStatement, object data)
		{
			Write("while (");
			Visit(whileStatement.Condition);
			Write(") ");
			Visit(whileStatement.EmbeddedStatement);
			return null;
		}

		object IAstVisitor<object, object>.VisitYieldBreakStatement(YieldBreakStatement yieldBreakStatement, object data)
		{
			return UnexpectedNode(yieldBreakStatement);
		}

		object IAstVisitor<object, object>.VisitYieldReturnStatement(YieldReturnStatement yieldReturnStatement, object data)
		{
			return UnexpectedNode(yieldReturnStatement);
		}

		/// <summary>
		/// Writes "package Name { ... }". An empty or null namespace name gives "package { ... }"
		/// with no name.
		/// </summary>
		public virtual object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			Write("package ");
			if (!string.IsNullOrEmpty(namespaceDeclaration.Name))
			{
				Write(namespaceDeclaration.Name);
				Write(" ");				
			}
			WriteBlockOf(namespaceDeclaration.Members);

			return null;
		}

		public abstract object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data);

		/// <summary>
		/// newLine is passed to EndBlock. If/else and try pass false through the sentinel so the
		/// following keyword stays on the closing line.
		/// </summary>
		protected void WriteBlockOf(IEnumerable<AstNode> nodes, bool newLine = true)
		{
			BeginBlock();
			Visit(nodes);
			EndBlock(newLine);
		}

		public virtual object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			// A blank line goes only before the first of a run of consecutive using declarations,
			// so the imports are grouped together.
			if (!(usingDeclaration.PrevSibling is UsingDeclaration))
				WriteLine();
			Write("import ");
			Visit(usingDeclaration.Import);
			WriteLine(";");

			return null;
		}

		public object VisitExternAliasDeclaration(ExternAliasDeclaration externAliasDeclaration, object data)
		{
			return UnexpectedNode(externAliasDeclaration);
		}

		protected void Visit(AstNode node)
		{
			// Only a C# null reference is skipped. The data argument is always null, so blocks
			// visited this way end with a newline.
			if (node == null) return;
			node.AcceptVisitor(this, null);
		}

		protected void Visit(IEnumerable<AstNode> nodes)
		{
			// Every node is visited with null data, in sequence order. The sequence itself must
			// not be null.
			foreach (var node in nodes)
			{
				node.AcceptVisitor(this, null);
			}
		}

		protected void WriteInitializer(VariableInitializer variable)
		{
			// " = value" is written only when the initializer is not the null node, e.g. "var x"
			// versus "var x = 1".
			if (!variable.Initializer.IsNull)
			{
				Write(" = ");
				Visit(variable.Initializer);
			}
		}

		protected void WriteVariable(VariableInitializer variable, AstType type)
		{
			WriteVariableDeclaration(NameFor(variable), type);

			WriteInitializer(variable);
		}

		/// <summary>
		/// Hook that lets a subclass rename variables. The default keeps the C# name.
		/// </summary>
		protected virtual string NameFor(VariableInitializer variable)
		{
			return variable.Name;
		}

		private void EndStatement(Statement node)
		{
			if (HasStatementRole(node)) WriteLine(";");
		}

		private static bool HasStatementRole(Statement node)
		{
			// Only statements in a block or in an embedded position (a loop or if body) count.
			// For-loop initializer and iterator roles do not.
			return node.Role == BlockStatement.StatementRole || node.Role == Roles.EmbeddedStatement;
		}

		private void WriteVariableDeclaration(string variableName, AstType varType)
		{
			// Every local and foreach variable is declared with the "var " keyword, followed by
			// the name and the subclass-written type.
			WriteDeclaration("var ", variableName, varType);
		}

		protected void WriteDeclaration(string declarationKeyword, string variableName, AstType varType)
		{
			Write(declarationKeyword);
			Write(variableName);
			WriteDeclaredType(varType);
		}

		protected abstract void WriteDeclaredType(AstType varType);

		protected void WriteType(AstType varType)
		{
			// A missing type is written as "*", e.g. an omitted type argument in a generic type.
			if (varType.IsNull)
				Write("*");
			else
				Visit(varType);
		}

		public abstract object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data);

		protected abstract void WriteMethodDeclaration(MethodDeclaration methodDeclaration);

		object IAstVisitor<object, object>.VisitConstructorInitializer(ConstructorInitializer constructorInitializer, object data)
		{
			return UnexpectedNode(constructorInitializer);
		}

		object IAstVisitor<object, object>.VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration, object data)
		{
			return UnexpectedNode(destructorDeclaration);
		}

		object IAstVisitor<object, object>.VisitEnumMemberDeclaration(EnumMemberDeclaration enumMemberDeclaration, object data)
		{
			return UnexpectedNode(enumMemberDeclaration);
		}

		object IAstVisitor<object, object>.VisitEventDeclaration(EventDeclaration eventDeclaration, object data)
		{
			return UnexpectedNode(eventDeclaration);
		}

		object IAstVisitor<object, object>.VisitCustomEventDeclaration(CustomEventDeclaration customEventDeclaration, object data)
		{
			return UnexpectedNode(customEventDeclaration);
		}

		object IAstVisitor<object, object>.VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
		{
			return UnexpectedNode(indexerDeclaration);
		}

		object IAstVisitor<object, object>.VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// An exception thrown while writing a method is wrapped with the method's Cecil
			// reference in the message, so the failing method can be found. Without that
			// annotation the original exception is rethrown unchanged with its stack.
			try
			{
				WriteMethodDeclaration(methodDeclaration);
			}
			catch (Exception e)
			{
				var method = methodDeclaration.Annotation<MethodReference>();
				if (method != null)
				{
					throw new InvalidOperationException(
						string.Concat("Error converting '", method, "'!"), e);
				}
				throw;
			}

			return null;
		}

		object IAstVisitor<object, object>.VisitAccessor(Accessor accessor, object data)
		{
			return UnexpectedNode(accessor);
		}

		object IAstVisitor<object, object>.VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			// A static constructor gets no header, so only its body block is written. An instance
			// constructor gets "public function TypeName(params) " before its body.
			if (!constructorDeclaration.IsStatic())
				WriteConstructorDeclaration(constructorDeclaration);
			Visit((AstNode)constructorDeclaration.Body);
			return null;
		}

		private void WriteConstructorDeclaration(ConstructorDeclaration constructorDeclaration)
		{
			WriteLine();
			Write("public function ");
			Write(DeclaringTypeName(constructorDeclaration));
			WriteParenthesizedCommaSeparatedListOf(constructorDeclaration.Parameters);
			Write(" ");
		}

		private static string DeclaringTypeName(ConstructorDeclaration constructorDeclaration)
		{
			// The constructor's name in the output is the declaring type's simple name.
			return constructorDeclaration.DeclaringType().Name;
		}

		public virtual object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			// Writes "name", the declared type, and " = default" when the parameter has a default
			// value.
			Write(parameterDeclaration.Name);
			WriteDeclaredType(parameterDeclaration.Type);
			var defaultExpression = parameterDeclaration.DefaultExpression;
			if (!defaultExpression.IsNull)
			{
				Write(" = ");
				Visit(defaultExpression);
			}
			return null;
		}

		public object VisitFixedFieldDeclaration(FixedFieldDeclaration fixedFieldDeclaration, object data)
		{
			return UnexpectedNode(fixedFieldDeclaration);
		}

		public object VisitFixedVariableInitializer(FixedVariableInitializer fixedVariableInitializer, object data)
		{
			return UnexpectedNode(fixedVariableInitializer);
		}

		object IAstVisitor<object, object>.VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
		{
			return UnexpectedNode(operatorDeclaration);
		}

		object IAstVisitor<object, object>.VisitPropertyDeclaration(PropertyDeclaration property, object data)
		{
			return UnexpectedNode(property);
		}

		object IAstVisitor<object, object>.VisitVariableInitializer(VariableInitializer node, object data)
		{
			return UnexpectedNode(node);
		}

		object IAstVisitor<object, object>.VisitSyntaxTree(SyntaxTree compilationUnit, object data)
		{
			return UnexpectedNode(compilationUnit);
		}

		object IAstVisitor<object, object>.VisitSimpleType(SimpleType simpleType, object data)
		{
			Write(simpleType.Identifier);
			// Type arguments use the ".<...>" form, e.g. List<int> becomes "List.<int>". Each
			// argument goes through WriteType, so a missing one prints "*".
			if (simpleType.TypeArguments.Count > 0)
			{
				Write(".<");
				WriteCommaSeparatedListOf(simpleType.TypeArguments, WriteType);
				Write(">");
			}

			return null;
		}

		object IAstVisitor<object, object>.VisitMemberType(MemberType memberType, object data)
		{
			return UnexpectedNode(memberType);
		}

		public abstract object VisitComposedType(ComposedType composedType, object data);

		object IAstVisitor<object, object>.VisitArraySpecifier(ArraySpecifier arraySpecifier, object data)
		{
			return UnexpectedNode(arraySpecifier);
		}

		object IAstVisitor<object, object>.VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			// The C# keyword is written unchanged, e.g. "int".
			Write(primitiveType.Keyword);

			return null;
		}

		object IAstVisitor<object, object>.VisitComment(Comment comment, object data)
		{
			return UnexpectedNode(comment);
		}

		object IAstVisitor<object, object>.VisitTypeParameterDeclaration(TypeParameterDeclaration typeParameterDeclaration, object data)
		{
			return UnexpectedNode(typeParameterDeclaration);
		}

		object IAstVisitor<object, object>.VisitConstraint(Constraint constraint, object data)
		{
			return UnexpectedNode(constraint);
		}

		object IAstVisitor<object, object>.VisitCSharpTokenNode(CSharpTokenNode cSharpTokenNode, object data)
		{
			return UnexpectedNode(cSharpTokenNode);
		}

		object IAstVisitor<object, object>.VisitIdentifier(Identifier identifier, object data)
		{
			return UnexpectedNode(identifier);
		}

		protected EcmaScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{			
		}

		protected EcmaScriptOutputVisitor(TextWriter writer) : base(writer)
		{
		}

		/// <summary>
		/// Produces "(function(params)&lt;type&gt; body)". The outer parentheses keep the literal a
		/// single expression wherever it appears.
		/// </summary>
		private void WriteAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, AstType type)
		{
			Write("(");
			{
				Write("function");
				WriteParenthesizedCommaSeparatedListOf(anonymousMethodExpression.Parameters);
				WriteDeclaredType(type);
				Write(" ");
				anonymousMethodExpression.Body.AcceptVisitor(this, null);
			}			
			Write(")");
		}

		public object VisitUndocumentedExpression(UndocumentedExpression undocumentedExpression, object data)
		{
			return UnexpectedNode(undocumentedExpression);
		}

		/// <summary>
		/// roleNode is the cast or as node itself, not the inner expression, so parenthesization
		/// depends on where the whole conversion sits.
		/// </summary>
		private void WriteAsExpression(AstNode roleNode, Expression expression, AstType type)
		{
			ParenthesizeExpressionIfNeeded(roleNode, delegate
			                                         	{
															Visit(expression);
															Write(" as ");
															Visit(type);
			                                         	});
		}

		private void WriteOperatorFor(UnaryOperatorExpression unaryOperatorExpression)
		{
			if (unaryOperatorExpression.Operator == DeleteOperator)
			{
				// Written as a separate keyword and space so the operand does not run into it,
				// e.g. "delete o.x".
				Write("delete");
				Write(" ");
			}
			else
				Write(UnaryOperatorExpression.GetOperatorRole(unaryOperatorExpression.Operator));
		}

		private void Write(TokenRole tokenRole)
		{
			Write(tokenRole.Token);
		}

		private static string GetOperatorSymbol(BinaryOperatorType @operator)
		{
			return BinaryOperatorExpression.GetOperatorRole(@operator).Token;
		}

		/// <summary>
		/// Common layout for binary, `is` and `in` operators: "left op right" with single spaces,
		/// wrapped according to roleNode's position.
		/// </summary>
		private void WriteInfix(AstNode roleNode, AstNode left, string op, AstNode right)
		{
			ParenthesizeExpressionIfNeeded(roleNode, delegate
			                                         	{
															Visit(left);
															Write(" ");
															Write(op);
															Write(" ");
															Visit(right);
			                                         	});
		}

		private static bool IsDirectCastExpression(CastExpression castExpression)
		{
			// The annotation is attached elsewhere. It is the sole test that selects a
			// function-style conversion over "as".
			return castExpression.HasAnnotation<ExpressionExtensions.DirectCastAnnotation>();
		}

		/// <summary>
		/// Function-call style conversion, e.g. int(x).
		/// </summary>
		private void WriteDirectCastExpression(Expression expression, AstType type)
		{
			Visit(type);
			Write("(");
			Visit(expression);
			Write(")");
		}

		private void ParenthesizeExpressionIfNeeded(AstNode roleNode, Action action)
		{
			ParenthesizeIf(RequiresParenthesis(roleNode), action);
		}

		private void ParenthesizeIf(bool requiresParenthesis, Action action)
		{
			if (requiresParenthesis)
			{
				Write("(");
				action();
				Write(")");
			}
			else
				action();
		}

		/// <summary>
		/// Decides from the node's parent and role only, not from precedence. "x = a + b" stays
		/// bare because the parent is an assignment, and "f(a + b)" stays bare as an argument. A
		/// binary operator nested inside another is always wrapped, giving "(a * b) + c" even where
		/// precedence would not need it.
		/// </summary>
		private static bool RequiresParenthesis(AstNode node)
		{
			// An assignment used as the condition of ?: is always wrapped, e.g. "(a = b) ? x : y".
			if (IsConditionalExpressionCondition(node)) return true;
			if (node.Parent is ReturnStatement) return false;
			if (node.Parent is AssignmentExpression) return false;
			if (node.Parent is ExpressionStatement) return false;
			if (node.Parent is VariableInitializer) return false;
			if (node.Parent is ICSharpCode.NRefactory.CSharp.CheckedExpression) return false;
			if (node.Parent is ICSharpCode.NRefactory.CSharp.UncheckedExpression) return false;
			var role = node.Role;
			// Any other position is wrapped, except arguments, statements in a block, and if
			// conditions.
			return role != Roles.Argument
				&& role != BlockStatement.StatementRole
				&& role != IfElseStatement.ConditionRole			
				;
		}

		private static bool IsConditionalExpressionCondition(AstNode node)
		{
			// True only for an assignment that is the condition itself, not its true or false
			// branch.
			return node.Parent is ConditionalExpression && node is AssignmentExpression
				&& (node.Parent as ConditionalExpression).Condition == node;
		}

		protected void WriteCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			// Delegates to the base-class overload, with Visit writing each item.
			WriteCommaSeparatedListOf(nodes, Visit);
		}

		protected void WriteParenthesizedCommaSeparatedListOf<T>(IEnumerable<T> expressions) where T : AstNode
		{
			WriteParenthesizedCommaSeparatedListOf(expressions, Visit);
		}

		public object VisitNamedExpression(NamedExpression namedExpression, object data)
		{
			return UnexpectedNode(namedExpression);
		}

		public object VisitAnonymousTypeCreateExpression(AnonymousTypeCreateExpression anonymousTypeCreateExpression, object data)
		{
			return UnexpectedNode(anonymousTypeCreateExpression);
		}

		private static bool IsTargetOfMemberReference(PrimitiveExpression e)
		{
			var mref = e.Parent as MemberReferenceExpression;
			// The literal must be the member reference's target, not merely one of its children,
			// to need wrapping.
			return mref != null && mref.Target == e;
		}

		private void WriteLiteralString(string s)
		{
			Write("\"");
			foreach (var ch in s)
				Write(LiteralStringCharFrom(ch));
			Write("\"");
		}

		private static string LiteralStringCharFrom(char ch)
		{
			switch (ch)
			{
				case '\\':
					return "\\\\";
				case '"':
					return "\\\"";
				case ' ':
					return (" ");
				case '\t':
					return "\\t";
				case '\r':
					return "\\r";
				case '\n':
					return "\\n";
			}

			return (ch > ' ' && ch < 127) 
				? ch.ToString(CultureInfo.InvariantCulture) 
				: "\\u" + ((int)ch).ToString("X4");
		}

		public object VisitEmptyExpression(EmptyExpression emptyExpression, object data)
		{
			// Writes nothing, so an empty expression leaves no text at its position.
			return null;
		}

		/// <summary>
		/// Replaces each "{n}" in the format with argument n and copies the text between matches.
		/// For example, "{0}.push({1})" with arguments a and b: the first match at index 0 writes
		/// "" then a, and the end becomes 3. The next match at 9 writes ".push(" then b, and the
		/// end becomes 12. Finally ")" is written, giving "a.push(b)".
		/// </summary>
		public void VisitRawTextExpression(RawTextExpression rawTextExpression)
		{
			var format = rawTextExpression.FormatString;
			var arguments = rawTextExpression.Arguments.ToList();

			// Only decimal digits in braces match. Text such as "{}" or "{x}" is copied literally.
			// A placeholder index beyond the argument list throws from the list indexer.
			MatchCollection matches = Regex.Matches(format, "{(\\d+)}");

			int previousEndingConversion = 0;
			foreach (Match match in matches)
			{
				Write(format.Substring(previousEndingConversion, match.Index - previousEndingConversion));
				Visit(arguments[int.Parse(match.Groups[1].Value)]);
				previousEndingConversion = match.Index + match.Length;
			}
			Write(format.Substring(previousEndingConversion));
		}

		public object VisitNewLine(NewLineNode newLineNode, object data)
		{
			return UnexpectedNode(newLineNode);
		}

		public object VisitWhitespace(WhitespaceNode whitespaceNode, object data)
		{
			return UnexpectedNode(whitespaceNode);
		}

		public object VisitText(TextNode textNode, object data)
		{
			return UnexpectedNode(textNode);
		}

		public object VisitPreProcessorDirective(PreProcessorDirective preProcessorDirective, object data)
		{
			return UnexpectedNode(preProcessorDirective);
		}

		public object VisitDocumentationReference(DocumentationReference documentationReference, object data)
		{
			return UnexpectedNode(documentationReference);
		}

		public object VisitPatternPlaceholder(AstNode placeholder, ICSharpCode.NRefactory.PatternMatching.Pattern pattern, object data)
		{
			return UnexpectedNode(placeholder);
		}

		/// <summary>
		/// Never returns normally. The object return type lets visit methods write "return
		/// UnexpectedNode(node);".
		/// </summary>
		private static object UnexpectedNode(AstNode astNode)
		{
			throw Errors.Unexpected(astNode);
		}

		/// <summary>
		/// Items are written as "[a, b]", the same form as array initializers.
		/// </summary>
		public void VisitListLiteralExpression(ListLiteralExpression listLiteralExpression)
		{
			Write("[");
			WriteCommaSeparatedListOf(listLiteralExpression.Items);
			Write("]");
		}

		public void VisitObjectLiteralExpression(ObjectLiteralExpression objectLiteralExpression)
		{
			Write("{");
			// Each slot's name is written as a quoted, escaped string key, e.g. {"a" : 1, "b" :
			// x}, so names that are not identifiers still give valid keys.
			WriteCommaSeparatedListOf(objectLiteralExpression.Slots, delegate(NamedArgumentExpression slot)
			                       	{
			                       		WriteLiteralString(slot.Name);
			                       		Write(" : ");
			                       		Visit(slot.Expression);
			                       	});
			Write("}");
		}
	}
}
