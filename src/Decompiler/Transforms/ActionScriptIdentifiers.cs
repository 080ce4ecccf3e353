using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Legal ActionScript identifiers and class names, and the names of the builtin classes.
	/// </summary>
	static class ActionScriptIdentifiers
	{
		/// <summary>
		/// The top-level classes of ActionScript 3; a member with such a name hides the class.
		/// </summary>
		static readonly ISet<string> BuiltinTypeNames = new HashSet<string>
			{
				"Object", "Boolean", "int", "uint", "Number", "String", "Array", "Vector", "Function",
				"Class", "Date", "Error", "RegExp", "Math", "XML", "XMLList", "Namespace", "QName",
				"ArgumentError", "DefinitionError", "EvalError", "RangeError", "ReferenceError",
				"SecurityError", "SyntaxError", "TypeError", "URIError", "VerifyError"
			};

		/// <summary>
		/// Replaces every character that cannot appear in an ActionScript name: the generic arity
		/// mark becomes "$" (List`1 gives List$1), anything else "_" (&lt;Main&gt;b__0 gives
		/// _Main_b__0). Dots are kept, so qualified names stay qualified.
		/// </summary>
		public static string Fix(string identifier)
		{
			return new string(identifier.Select(c => IsValid(c) ? c : (c == '`' ? '$' : '_')).ToArray());
		}

		static bool IsValid(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '.';
		}

		public static bool IsBuiltinTypeName(string name)
		{
			return BuiltinTypeNames.Contains(name);
		}

		/// <summary>
		/// The ActionScript name of a simple System type name (Int32 gives int, Single gives
		/// Number); other names are returned unchanged.
		/// </summary>
		public static string TryToMapBuiltinTypeName(string simpleTypeName)
		{
			return TypeMapper.BuiltinActionScriptTypeNameFor("System." + simpleTypeName) ?? simpleTypeName;
		}

		/// <summary>
		/// The class name a type is declared and referenced by: its erased name (Foo`1 gives
		/// Foo$1, nested types Outer_Inner) with the illegal characters fixed.
		/// </summary>
		public static string ValidActionScriptClassNameFor(TypeReference type)
		{
			return Fix(NameErasure.ErasedNameFor(type));
		}
	}
}
