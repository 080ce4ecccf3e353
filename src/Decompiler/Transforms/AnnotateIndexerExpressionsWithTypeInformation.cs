/*
 * When type inference reports that an indexer's target is an array, records the array's element
 * type on the indexer expression. Targets with an unknown type or a non-array type leave the
 * expression unchanged, and children are visited first.
 */
using ICSharpCode.NRefactory.CSharp;
using Unity.CecilTools;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class AnnotateIndexerExpressionsWithTypeInformation : ErrorLoggingDepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public AnnotateIndexerExpressionsWithTypeInformation(TypeInference typeInference)
		{
			this._typeInference = typeInference;
		}

		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);

			var typeReference = _typeInference.TypeOf(indexerExpression.Target);

			if (typeReference == null)
				return null;

			if (!typeReference.IsArray)
				return null;

			indexerExpression.WithTypeInformation(ElementType.For(typeReference));

			return null;
		}
	}
}
