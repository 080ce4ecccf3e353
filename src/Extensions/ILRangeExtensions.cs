/*
 * Tests whether an IL offset falls inside a range with both ends included, so From 4 and To 8
 * contain offsets 4 through 8.
 */
using ICSharpCode.Decompiler.ILAst;

namespace cil2as.Extensions
{
	static class ILRangeExtensions
	{
		public static bool Contains(this ILRange range, int offset)
		{
			return offset >= range.From && offset <= range.To;
		}
	}
}
