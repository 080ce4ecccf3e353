using System.Collections.Generic;
using System.IO;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as
{
	class EcmaScriptGenerator
	{
		/// <summary>
		/// Adds a declaration after visiting its children, so nested types appear in the list
		/// before the type that contains them.
		/// </summary>
		class TypeDeclarationCollector : DepthFirstAstVisitor<object, object>
		{
			public readonly List<TypeDeclaration> TypeDeclarations = new List<TypeDeclaration>();

			public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
			{
				base.VisitTypeDeclaration(typeDeclaration, data);
				TypeDeclarations.Add(typeDeclaration);
				return null;
			}
		}

		private readonly ITypeDeclarationWriter _declarationWriter;
		private readonly OutputDir _outputDir;
		private readonly EcmaScriptAstBuilder _astBuilder;

		public EcmaScriptGenerator(ITypeDeclarationWriter declarationWriter, EcmaScriptAstBuilder ecmaScriptAstBuilder, OutputDir outputDir)
		{
			_declarationWriter = declarationWriter;
			_outputDir = outputDir;
			_astBuilder = ecmaScriptAstBuilder;
		}

		/// <summary>
		/// Each collected declaration, nested ones included, gets its own file. An exception
		/// reaches the caller after any files written before it.
		/// </summary>
		public void GenerateActionScriptCodeFor(TypeDefinition type)
		{
			foreach (var typeDeclaration in Decompile(type))
				WriteActionScriptCodeFor(typeDeclaration);
		}

		private IEnumerable<TypeDeclaration> Decompile(TypeDefinition type)
		{
			var typeDeclarationVisitor = new TypeDeclarationCollector();
			AstFor(type).AcceptVisitor(typeDeclarationVisitor, null);
			return typeDeclarationVisitor.TypeDeclarations;
		}

		private SyntaxTree AstFor(TypeDefinition type)
		{
			return _astBuilder.AstFor(type);
		}

		private void WriteActionScriptCodeFor(TypeDeclaration typeDeclaration)
		{
			FileWriter.WriteFile(OutputFileFor(typeDeclaration),
				ToActionScriptCode(typeDeclaration));
		}

		private string OutputFileFor(TypeDeclaration type)
		{
			// The file name comes from the declaration's simple name plus the writer's extension,
			// such as "Baz.as".
			var filename = (type.Name + _declarationWriter.FileExtension);
			var packageDeclaration = type.NamespaceDeclaration();
			if (string.IsNullOrEmpty(packageDeclaration.Name))
				return _outputDir.Combine(filename);

			// Namespace "foo.bar" becomes the path "foo/bar/Baz.as" under the output directory. A
			// declaration with an empty namespace goes straight into the output root.
			var packagePath = packageDeclaration.Name.Replace('.', Path.AltDirectorySeparatorChar);
			return _outputDir.Combine(packagePath + Path.AltDirectorySeparatorChar + filename);
		}

		/// <summary>
		/// Renders into memory with tab indentation and returns the whole text, so the file is
		/// written in one step.
		/// </summary>
		private string ToActionScriptCode(TypeDeclaration type)
		{
			var s = new StringWriter();
			var writer = new System.CodeDom.Compiler.IndentedTextWriter(s, "\t");
			_declarationWriter.WriteTo(writer, type);
			return s.ToString();
		}
	}

	internal static class FileWriter
	{
		public static void WriteFile(string file, string contents)
		{
			EnsureParentDirectoryExists(file);
			File.WriteAllText(file, contents);
		}

		/// <summary>
		/// Recursion creates the outermost missing ancestor first and works inward. An empty
		/// directory, which GetDirectoryName returns for a bare file name, ends the recursion.
		/// </summary>
		private static void EnsureDirectoryExists(string directory)
		{
			if (string.IsNullOrEmpty(directory) || Directory.Exists(directory))
				return;

			EnsureParentDirectoryExists(directory);
			Directory.CreateDirectory(directory);
		}

		private static void EnsureParentDirectoryExists(string outputFile)
		{
			var directory = Path.GetDirectoryName(outputFile);
			EnsureDirectoryExists(directory);
		}
	}
}
