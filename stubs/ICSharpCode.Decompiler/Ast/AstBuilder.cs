// Stand-in for the old decompiler API (namespace ICSharpCode.Decompiler.Ast): AstBuilder, AstMethodBodyBuilder
// and the TypeInformation annotation. The decompiling is handed on to ICSharpCode.Decompiler 11 (Engine.cs).
using System.Collections.Generic;
using System.IO;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
	public class AstBuilder
	{
		readonly DecompilerContext context;
		readonly List<TypeDefinition> types = new List<TypeDefinition>();

		public AstBuilder(DecompilerContext context)
		{
			this.context = context;
		}

		public EntityDeclaration CreateType(TypeDefinition typeDef)
		{
			return Engine.For(typeDef.Module).DecompileType(typeDef, context.Settings);
		}

		/// <summary>
		/// Only records the type, which GenerateCode builds; the library's AddType builds the
		/// declaration at once.
		/// </summary>
		public void AddType(TypeDefinition typeDef)
		{
			types.Add(typeDef);
		}

		public void GenerateCode(ITextOutput output)
		{
			var writer = new StringWriter();
			var visitor = new CSharpOutputVisitor(writer, FormattingOptionsFactory.CreateAllman());
			foreach (var type in types)
			{
				var declaration = CreateType(type);
				declaration.AcceptVisitor(new InsertParenthesesVisitor { InsertParenthesesForReadability = true });
				declaration.AcceptVisitor(visitor);
			}
			output.Write(writer.ToString());
		}
	}

	public static class AstMethodBodyBuilder
	{
		/// <summary>
		/// Ignores parameters, unlike the library's builder, which uses them.
		/// </summary>
		public static BlockStatement CreateMethodBody(MethodDefinition methodDef, DecompilerContext context, IEnumerable<ParameterDeclaration> parameters = null)
		{
			return Engine.For(methodDef.Module).DecompileBody(methodDef, context.Settings);
		}
	}

	/// <summary>The type of an expression.</summary>
	public class TypeInformation
	{
		public readonly TypeReference InferredType;

		public TypeInformation(TypeReference inferredType)
		{
			InferredType = inferredType;
		}
	}
}
