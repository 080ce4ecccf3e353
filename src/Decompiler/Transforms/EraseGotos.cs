/*
 * Rewrites methods that contain goto statements so that each goto becomes a call to
 * UPPReplace.UJump and each label becomes a call to UPPReplace.ULabel. The first time one of these
 * calls is built in a namespace, a using for upp.UPPReplace is added to it. After the depth-first
 * visit has converted the gotos and labels inside a method, that method is post-processed. All of
 * its returns are funnelled into one trailing "return" label that returns a result variable.
 * Continue and break statements in loops become jumps to generated labels. Methods without gotos
 * skip this post-processing.
 */
using System;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseGotos : DepthFirstAstTransform
	{
		/// <summary>
		/// Shared target of every rewritten return; IntroduceReturnLabel places it once, at the end
		/// of the body.
		/// </summary>
		const string ReturnLabel = "return";

		/// <summary>
		/// Namespace that still lacks the UPPReplace using; set on each namespace visit and cleared
		/// once the using has been added.
		/// </summary>
		NamespaceDeclaration _namespaceDeclaration;

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// Checked before the base visit, because that visit replaces each goto with a jump
			// call and none would be found afterwards.
			var hasGotoStatements = methodDeclaration.Descendants<GotoStatement>().Any();

			base.VisitMethodDeclaration(methodDeclaration, data);

			if (!hasGotoStatements) return null;

			// Returns are rewritten first, so the trailing return added here is not itself turned
			// into a jump.
			IntroduceSingleReturnAtTheEndOfMethod(methodDeclaration);
			ReplaceContinues(methodDeclaration);
			ReplaceBreaks(methodDeclaration);
			
			return null;
		}

		public override object VisitGotoStatement(GotoStatement gotoStatement, object data)
		{
			// A goto whose label appears nowhere in the method is dropped rather than turned into
			// a jump.
			if (!GotoTargetsExistingLabel(gotoStatement))
			{
				gotoStatement.Remove();
				return null;
			}

			gotoStatement.ReplaceWith(Jump(gotoStatement.Label));
			return null;
		}

		public override object VisitLabelStatement(LabelStatement labelStatement, object data)
		{
			// The original label is cloned onto the replacement as an annotation, so
			// LabelStatementsIn still finds it and later gotos to it are kept.
			labelStatement.ReplaceWith(Label(labelStatement.Label).WithAnnotation(labelStatement.Clone()));
			return null;
		}

		void ReplaceContinues(MethodDeclaration method)
		{
			foreach (var @continue in method.Descendants<ContinueStatement>()) ReplaceContinue(@continue);
		}

		void ReplaceContinue(ContinueStatement @continue)
		{
			ReplaceLoopControlStatementByJump(@continue, node => ContinueLabelFor(node));
		}

		void ReplaceLoopControlStatementByJump(Statement statement, Func<Statement, string> labelProducer)
		{
			var enclosingLoop = EnclosingLoopFor(statement);

			// No enclosing loop, or a switch nearer than any loop, leaves the break or continue
			// untouched.
			if (enclosingLoop == null) return;

			statement.ReplaceWith(Jump(labelProducer(enclosingLoop)));
		}

		string ContinueLabelFor(AstNode loop)
		{
			// The cast requires the loop body to be a block. The label is appended as its last
			// statement, so jumping there ends the current iteration, and each continue gets its
			// own fresh label.
			var statements = (BlockStatement)loop.GetChildByRole(Roles.EmbeddedStatement);
			var uniqueName = loop.EnclosingMethod().UniqueName();
			statements.Statements.Add(Label(uniqueName));
			return uniqueName;
		}

		void ReplaceBreaks(MethodDeclaration method)
		{
			foreach (var @break in method.Descendants<BreakStatement>()) ReplaceBreak(@break);
		}

		void ReplaceBreak(BreakStatement @break)
		{
			ReplaceLoopControlStatementByJump(@break, node => BreakLabelFor(node));
		}

		string BreakLabelFor(AstNode loop)
		{
			var uniqueName = loop.EnclosingMethod().UniqueName();
			// The label goes directly after the loop in the parent's statement list, so jumping
			// there leaves the loop.
			loop.Parent.InsertChildAfter(loop, Label(uniqueName), BlockStatement.StatementRole);
			return uniqueName;
		}

		static Statement EnclosingLoopFor(AstNode node)
		{
			// Only the nearest loop or switch counts: Take(1) keeps it and FirstOrDefault returns
			// it only if it is a loop. For a break inside a switch inside a while, the switch is
			// nearest, so the result is null.
			return node.Ancestors.OfType<Statement>()
				.Where(CanContainBreakOrContinue)
				.Take(1)
				.FirstOrDefault(IsLoop);
		}

		static bool CanContainBreakOrContinue(Statement statement)
		{
			return IsLoop(statement) || statement is SwitchStatement;
		}

		static bool IsLoop(Statement n)
		{
			return n is WhileStatement ||
				   n is DoWhileStatement ||
				   n is ForeachStatement ||
				   n is ForStatement;
		}

		void IntroduceSingleReturnAtTheEndOfMethod(MethodDeclaration method)
		{
			var returnValue = IntroduceReturnVariableDeclarationFor(method);
			ReplaceReturnStatementsByStoreFollowedByJump(method, returnValue);
			IntroduceReturnLabel(method, returnValue);
		}

		void ReplaceReturnStatementsByStoreFollowedByJump(MethodDeclaration method, VariableDeclarationStatement returnValue)
		{
			foreach (var returnStatement in ReturnStatementsOf(method))
				returnStatement.ReplaceWith(StoreFollowedByJumpFor(returnStatement.Expression, returnValue));
		}

		static System.Collections.Generic.IEnumerable<ReturnStatement> ReturnStatementsOf(MethodDeclaration method)
		{
			// Returns inside anonymous methods exit those methods, not this one, so they are
			// excluded.
			return method.Body.Descendants<ReturnStatement>().Where(rs => !rs.Ancestors.OfType<AnonymousMethodExpression>().Any());
		}

		void IntroduceReturnLabel(MethodDeclaration method, VariableDeclarationStatement returnValue)
		{
			method.Body.Add(Label(ReturnLabel));
			method.Body.AddReturnStatement(returnValue == null
										? Expression.Null
										: returnValue.Reference());
		}

		Statement StoreFollowedByJumpFor(Expression returnExpression, VariableDeclarationStatement returnVariable)
		{
			// A bare return only jumps; otherwise the value is detached from the old return,
			// stored in the result variable, and followed by the jump in one block.
			if (returnExpression.IsNull)
				return Jump(ReturnLabel);

			var block = new BlockStatement();
			block.Statements.Add(returnVariable.Reference().Assign(returnExpression.Detach()).ToStatement());
			block.Statements.Add(Jump(ReturnLabel));
			return block;
		}

		static VariableDeclarationStatement IntroduceReturnVariableDeclarationFor(MethodDeclaration method)
		{
			var returnType = ReturnTypeFor(method);
			if (returnType == null) return null;

			// The variable gets a name unique in the method, starts at the type's default value,
			// and goes first in the body so every later store is in scope.
			var returnVariable = new VariableDeclarationStatement(returnType.Clone(), method.UniqueName(), DefaultValueFor(returnType.MandatoryTypeReference()));
			method.Body.InsertFirst(returnVariable);
			return returnVariable;
		}

		static AstType ReturnTypeFor(MethodDeclaration method)
		{
			var definition = method.Definition();
			if (definition.HasNonVoidReturnType()) return method.ReturnType;
			// A constructor ending in return this yields a value of its declaring type, so it
			// needs a result variable too.
			if (IsErasedConstructor(method)) return method.DeclaringType().Reference();
			return null;
		}

		static bool IsErasedConstructor(MethodDeclaration method)
		{
			if (!method.Definition().IsConstructor) return false;
			var lastStatement = method.Body.Statements.LastOrNullObject();
			if (lastStatement == null) return false;
			var returnStatement = lastStatement as ReturnStatement;
			if (returnStatement == null) return false;
			return returnStatement.Expression is ThisReferenceExpression;
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			_namespaceDeclaration = namespaceDeclaration;
			return base.VisitNamespaceDeclaration(namespaceDeclaration, data);
		}

		static Expression DefaultValueFor(TypeReference type)
		{
			return DefaultValueBuilder.DefaultValueFor(type);
		}

		static bool GotoTargetsExistingLabel(GotoStatement gotoStatement)
		{
			return LabelStatementsIn(gotoStatement.EnclosingMethod()).Any(l => l.Label == gotoStatement.Label);
		}

		static System.Collections.Generic.IEnumerable<LabelStatement> LabelStatementsIn(AstNode node)
		{
			// Real label statements plus the originals kept as annotations on ULabel calls.
			return node.Descendants.OfType<LabelStatement>().Concat(node.Descendants.Where(n => n.HasAnnotation<LabelStatement>()).Select(n => n.Annotation<LabelStatement>()));
		}

		Statement Jump(string label)
		{
			return UppStatement("UJump", label);
		}

		Statement Label(string label)
		{
			return UppStatement("ULabel", label);
		}

		Statement UppStatement(string uppInstruction, string label)
		{
			ImportUPPReplace();
			return ("UPPReplace." + uppInstruction).ToIdentifier().Invoke(label.ToExpression()).ToStatement();
		}

		void ImportUPPReplace()
		{
			if (_namespaceDeclaration == null) return; //already imported
			_namespaceDeclaration.Members.Add(new UsingDeclaration("upp.UPPReplace"));
			_namespaceDeclaration = null;
		}
	}
}
