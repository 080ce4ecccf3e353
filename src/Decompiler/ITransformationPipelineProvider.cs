using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler
{
	/// <summary>
	/// The ordered steps that turn a decompiled tree into a tree of the target language.
	/// </summary>
	public interface ITransformationPipelineProvider
	{
		IAstTransform[] ActivateTransformationPipeline();
	}
}
