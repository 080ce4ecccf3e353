using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Turns string indexing s[i] into s.charCodeAt(i), so the result is a character code.
	/// </summary>
	class ReplaceStringIndexer : DepthFirstAstTransform
	{
		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			// Children are visited first, so a string indexer in the target or the arguments is
			// replaced too.
			base.VisitIndexerExpression(indexerExpression, data);
			var property = indexerExpression.Annotation<PropertyDefinition>();
			if (property == null) return null;
			// Only the Chars indexer on System.String is matched; other indexers are left alone.
			if (property.Name != "Chars" || property.DeclaringType.FullName != "System.String") return null;

			indexerExpression.ReplaceWith(
				indexerExpression.Target.Detach().Invoke("charCodeAt", indexerExpression.Arguments.DetachAll()));
			return null;
		}
	}
}
