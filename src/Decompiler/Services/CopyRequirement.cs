namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// How a struct value must be copied where it moves to another place.
	/// </summary>
	enum CopyRequirement
	{
		/// <summary>The value may be shared as it is.</summary>
		None,
		/// <summary>A copy that is dropped within the current frame; it may come from the pool.</summary>
		Temporary,
		/// <summary>A copy that may be kept for any time; it is always a new instance.</summary>
		LongTerm,
	}
}
