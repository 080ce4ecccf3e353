using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Inside an ActionScript function expression "this" is not the instance, so the "this"
	/// references of code that becomes a closure are replaced by $this, declared once at the start
	/// of the enclosing member body as var $this = this.
	/// </summary>
	class ThisCapturer : DepthFirstAstTransform
	{
		public const string CapturedThisName = "$this";

		readonly AstNode _scope;

		/// <summary>
		/// The scope is the code that becomes a closure; null means the visited node itself.
		/// </summary>
		public ThisCapturer(AstNode scope)
		{
			_scope = scope;
		}

		public override object VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			var body = MemberBodyOf(_scope ?? thisReferenceExpression);
			// Outside a member body (e.g. in a field initializer) there is nowhere to declare it.
			if (body == null)
				return null;

			var type = body.EnclosingType().Reference();
			DeclareCapturedThisIn(body, type);
			thisReferenceExpression.ReplaceWith(CapturedThisName.ToIdentifier().WithTypeInformation(type.MandatoryTypeReference()));
			return null;
		}

		static BlockStatement MemberBodyOf(AstNode node)
		{
			var body = node.Ancestors.OfType<BlockStatement>().LastOrDefault();
			return body != null && body.Parent is EntityDeclaration ? body : null;
		}

		static void DeclareCapturedThisIn(BlockStatement body, AstType type)
		{
			var declared = body.Statements.OfType<VariableDeclarationStatement>()
				.Any(d => d.Variables.Any(v => v.Name == CapturedThisName));
			if (!declared)
				body.InsertFirst(new VariableDeclarationStatement(type, CapturedThisName, new ThisReferenceExpression()));
		}
	}
}
