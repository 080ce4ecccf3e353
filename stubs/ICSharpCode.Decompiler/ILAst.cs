// Stand-in for the old decompiler API (namespace ICSharpCode.Decompiler.ILAst): the variable and IL range
// annotations that the stand-in puts on the NRefactory tree.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ICSharpCode.Decompiler.ILAst
{
	/// <summary>A local or parameter of a decompiled method; one instance per variable (src uses it as a key).</summary>
	public class ILVariable
	{
		public string Name;
		public TypeReference Type;
		public ParameterDefinition OriginalParameter;
		public VariableDefinition OriginalVariable;
		public bool IsGenerated;

		public bool IsParameter
		{
			get { return OriginalParameter != null; }
		}
	}

	/// <summary>IL offsets From (inclusive) to To (exclusive) that a statement was decompiled from.</summary>
	public class ILRange
	{
		public int From;
		public int To;
	}
}
