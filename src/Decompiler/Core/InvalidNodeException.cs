using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Core
{
	/// <summary>
	/// The input itself is wrong at the node (a misuse the user must fix), so only the message is
	/// logged. It is a ConversionException, so error-logging transforms pass it on unwrapped.
	/// </summary>
	public class InvalidNodeException : ConversionException
	{
		public InvalidNodeException(AstNode sourceNode, string message) : base(sourceNode, message)
		{
		}
	}
}
