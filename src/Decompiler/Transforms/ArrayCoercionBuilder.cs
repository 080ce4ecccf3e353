using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	static class ArrayCoercionBuilder
	{
		/// <summary>
		/// Vector.&lt;T&gt;(array), the conversion of an array (literal) to a typed vector.
		/// </summary>
		public static Expression CoerceToArrayOf(AstType elementType, Expression array)
		{
			return new IdentifierExpression("Vector").WithTypeArgument(elementType).Invoke(array);
		}
	}
}
