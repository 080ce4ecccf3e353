namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// Fresh names for the temporaries and labels a transform adds to one declaration. Each name
	/// starts with '$', which no C# identifier holds, so it cannot clash with a name taken from
	/// the source; the target languages accept '$' in identifiers.
	/// </summary>
	public class UniqueNameGenerator
	{
		int _count;

		/// <summary>
		/// "$tmp0", then "$tmp1", and so on.
		/// </summary>
		public string UniqueName()
		{
			return "$tmp" + _count++;
		}
	}
}
