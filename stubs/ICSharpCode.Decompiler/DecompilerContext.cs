// Stand-in for the old decompiler API (namespace ICSharpCode.Decompiler): the context, the ten settings
// and the text output that src uses. The decompiling itself is done by ICSharpCode.Decompiler 11 (see Ast/AstBuilder.cs).
using System.IO;
using System.Threading;
using Mono.Cecil;

namespace ICSharpCode.Decompiler
{
	public class DecompilerContext
	{
		public TypeDefinition CurrentType;
		public CancellationToken CancellationToken;
		public DecompilerSettings Settings = new DecompilerSettings();

		/// <summary>The module is found again through the types and methods given to AstBuilder.</summary>
		public DecompilerContext(ModuleDefinition currentModule)
		{
		}
	}

	public class DecompilerSettings
	{
		public bool AnonymousMethods = true;
		public bool UsingDeclarations = true;
		public bool AutomaticProperties = true;
		public bool YieldReturn = true;
		public bool ForEachStatement = true;
		public bool UsingStatement = true;
		public bool ObjectOrCollectionInitializers = true;
		public bool SwitchStatementOnString = true;
		public bool IntroduceIncrementAndDecrement = true;
		public bool AutomaticEvents = true;
	}

	public interface ITextOutput
	{
		void Write(string text);
	}

	public class PlainTextOutput : ITextOutput
	{
		readonly TextWriter writer;

		public PlainTextOutput(TextWriter writer)
		{
			this.writer = writer;
		}

		public void Write(string text)
		{
			writer.Write(text);
		}
	}
}
