namespace cil2as.Decompiler.Transforms
{
	using ICSharpCode.NRefactory.CSharp;

	/// <summary>
	/// The member through which the runtime ByRef box of a ref or out argument is read and
	/// written.
	/// </summary>
	static class ByRefMemberReferenceBuilder
	{
		public const string ValueMemberName = "value";

		public static Expression Value(Expression byRef)
		{
			return byRef.Member(ValueMemberName);
		}
	}
}
