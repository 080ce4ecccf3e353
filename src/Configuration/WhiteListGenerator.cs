/*
 * Collects types to whitelist and writes them out. Add registers a type and its directly nested
 * types through AddType. The dummy variant discards everything. The Gendarme variant keeps the
 * types in insertion order and, on Generate, replaces the output file with one block per type
 * listing its fields, a blank line, then its methods.
 */
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public abstract class WhiteListGenerator
	{
		public void Add(TypeDefinition type)
		{
			AddType(type);
			AddNestedTypes(type);
		}

		void AddNestedTypes(TypeDefinition type)
		{
			// Only one level is walked: types nested inside a nested type are not added.
			foreach (var nestedType in type.NestedTypes)
			{
				AddType(nestedType);
			}
		}

		protected abstract void AddType(TypeDefinition type);

		public abstract void Generate();
	}

	public class DummyWhiteListGenerator : WhiteListGenerator
	{
		protected override void AddType(TypeDefinition type)
		{
		}

		public override void Generate()
		{
		}
	}

	public class GendarmeWhiteListGenerator : WhiteListGenerator
	{
    	private readonly string _outputFileName;
		private readonly List<TypeDefinition> _whiteListedTypes;

		public GendarmeWhiteListGenerator(string outputFileName)
		{
			_outputFileName = outputFileName;
			_whiteListedTypes = new List<TypeDefinition>();
		}

		protected override void AddType(TypeDefinition type)
		{
			_whiteListedTypes.Add(type);
		}

		public override void Generate()
		{
			if (File.Exists(_outputFileName)) File.Delete(_outputFileName);
			using (var @out = new StreamWriter(_outputFileName))
			{
				foreach (var whiteListedType in _whiteListedTypes)
					DumpTypeDefinition(@out, whiteListedType);
			}
		}

		private static void DumpTypeDefinition(TextWriter @out, TypeDefinition typeDefinition)
		{
			@out.WriteLine("{0} {{", typeDefinition.FullName);
			DumpFields(@out, typeDefinition);
			DumpMethods(@out, typeDefinition);
			// Together with WriteLine's own newline, this leaves a blank line between type blocks.
			// The "{{" above is an escaped literal brace.
			@out.WriteLine("}\n");
		}

		private static void DumpFields(TextWriter @out, TypeDefinition typeDefinition)
		{
			if (typeDefinition.Fields.Count == 0) return;
			foreach (var field in typeDefinition.Fields)
				@out.WriteLine("\t{0}", RemoveTypeNameFrom(field.FullName, typeDefinition));
			@out.WriteLine();
		}

		private static void DumpMethods(TextWriter @out, TypeDefinition typeDefinition)
		{
			if (typeDefinition.Methods.Count == 0) return;
			foreach (var method in typeDefinition.Methods)
				@out.WriteLine("\t{0}", RemoveTypeNameFrom(method.FullName, typeDefinition));
		}

		private static string RemoveTypeNameFrom(string fullName, TypeDefinition typeDefinition)
		{
			// Cecil full names put the declaring type before "::", so "System.Void Ns.Foo::Bar()"
			// becomes "System.Void ::Bar()" inside the Ns.Foo block.
			return fullName.Replace(typeDefinition.FullName + "::", "::");
		}
	}
}
