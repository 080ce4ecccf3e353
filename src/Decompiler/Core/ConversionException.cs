using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Core
{
	/// <summary>
	/// A failure while converting a tree, with the node it happened at, so the log can name the
	/// source location.
	/// </summary>
	public class ConversionException : Exception
	{
		public ConversionException(AstNode sourceNode, string message) : base(message)
		{
			SourceNode = sourceNode;
		}

		/// <summary>
		/// Wraps a failure raised below the node; the message is the inner one.
		/// </summary>
		public ConversionException(AstNode sourceNode, Exception innerException) : base(innerException.Message, innerException)
		{
			SourceNode = sourceNode;
		}

		public AstNode SourceNode { get; private set; }
	}
}
