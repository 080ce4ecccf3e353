using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Builds primitive type nodes written with their ActionScript names (int, Object, Number,
	/// void) and annotated with the Cecil type they stand for. Every call returns a new node.
	/// </summary>
	class PrimitiveTypeBuilder
	{
		private readonly ITypeSystemProvider _typeSystemProvider;

		public PrimitiveTypeBuilder(ITypeSystemProvider typeSystemProvider)
		{
			_typeSystemProvider = typeSystemProvider;
		}

		public AstType Int()
		{
			return PrimitiveTypeFor(TypeSystem().Int32);
		}

		public AstType Object()
		{
			return PrimitiveTypeFor(TypeSystem().Object);
		}

		public AstType Single()
		{
			return PrimitiveTypeFor(TypeSystem().Single);
		}

		public AstType Void()
		{
			return PrimitiveTypeFor(TypeSystem().Void);
		}

		private static AstType PrimitiveTypeFor(TypeReference type)
		{
			// The keyword comes from the same built-in table the type mappings use.
			return new PrimitiveType(TypeMapper.BuiltinActionScriptTypeNameFor(type.FullName)).WithAnnotation(type);
		}

		private TypeSystem TypeSystem()
		{
			return _typeSystemProvider.TypeSystem;
		}
	}
}
