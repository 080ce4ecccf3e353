/*
 * Builds the ActionScript methods that copy a struct's fields to and from native memory through
 * one pointer parameter, with one statement per field in declaration order. BuildMarshalTo and
 * BuildUnmarshalFrom both go through BuildMethod. BuildMethod resets the shared offset tracker,
 * creates the method and maps each field to a write or a read. Each write or read moves the
 * tracker's running offset forward, so each field is addressed right after the one before it.
 * SizeOf reads that same running offset, so it gives the layout size only after a build has run.
 * The base class works with the same tracker and with the method being built, through the two
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal class MarshallingMethodBuilder : MarshallingBuilderBase
	{

		/// <summary>
		/// Every generated method gets one parameter with this name, and the tracker is built with
		/// the same name, so its pointer expressions refer to that parameter.
		/// </summary>
		private const string ParameterName = "pointer";

		public static class MethodNames
		{
			public const string MarshalTo = "MarshalTo";
			public const string UnmarshalFrom = "UnmarshalFrom";
		}

		private readonly FieldDeclaration[] _fields;
		private readonly HashSet<string> _variableNames = new HashSet<string>();
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		/// <summary>
		/// A single tracker serves both generated methods, so BuildMethod must reset it before each
		/// build, or the second method would start at the first one's final offset.
		/// </summary>
		private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ParameterName);

		/// <summary>
		/// Set by BuildMethod and used by UniqueVariableName, so base-class helpers that need
		/// temporaries only work during or after a build.
		/// </summary>
		private MethodDeclaration _currentMethod;

		public MarshallingMethodBuilder(IEnumerable<FieldDeclaration> fields, PrimitiveTypeBuilder primitiveTypeBuilder) : base(primitiveTypeBuilder)
		{
			_fields = fields.ToArray();
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public MethodDeclaration BuildMarshalTo()
		{
			return BuildMethod(MethodNames.MarshalTo, MemoryWriteForField);
		}

		public MethodDeclaration BuildUnmarshalFrom()
		{
			return BuildMethod(MethodNames.UnmarshalFrom, MemoryReadForField);
		}

		/// <summary>
		/// If any field produced a ThrowStatement, the method body becomes just the first such
		/// throw and the other statements are dropped. For example, fields int a, an unsupported b
		/// and float c give a body holding only b's throw.
		/// </summary>
		private MethodDeclaration BuildMethod(string methodName, Func<FieldDeclaration, Statement> fieldMarshallingFor)
		{
			_uppReplaceMemoryBuilder.Reset();

			_currentMethod = NewPublicVoidMethod(methodName);

			// ToList runs the per-field builders exactly once. They advance the shared offset as a
			// side effect, and the list is scanned twice below, so lazy enumeration would run them
			// twice and double every offset.
			var body = _fields.Select(fieldMarshallingFor).ToList();

		    var exceptionThrower = body.OfType<ThrowStatement>().FirstOrDefault();
		    if (exceptionThrower != null)
		    {
                _currentMethod.Body.Add(exceptionThrower);
		    }
            else
            {
                _currentMethod.Body.AddRange(body);
            }

			return _currentMethod;
		}

		private Statement MemoryWriteForField(FieldDeclaration field)
		{
			var fieldType = TypeOf(field);
			switch (fieldType.MetadataType)
			{
				case MetadataType.Char:
					return _uppReplaceMemoryBuilder.ByteWrite(field.Reference());

				case MetadataType.Boolean:
					// A bool becomes 1 or 0 before it goes to the base-class int writer, and
					// UnmarshalFrom reads it back as an int that is compared with 0.
					return BlockFor(MemoryWriteComplexInt(field.Reference().Conditional(1.ToExpression(), 0.ToExpression())));

				case MetadataType.Single:
					return _uppReplaceMemoryBuilder.FloatWrite(field.Reference());

				case MetadataType.Double:
					return _uppReplaceMemoryBuilder.DoubleWrite(field.Reference());

				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.IntPtr:
					return _uppReplaceMemoryBuilder.IntWrite(field.Reference());

				case MetadataType.Int16:
				case MetadataType.UInt16:
					return _uppReplaceMemoryBuilder.ShortWrite(field.Reference());

				case MetadataType.Byte:
					return _uppReplaceMemoryBuilder.ByteWrite(field.Reference());

				case MetadataType.ValueType:
					if(field.ReturnType.IsEnum())
						return BlockFor(MemoryWriteEnum(field.Reference()));
					// A nested non-enum struct writes itself through its own MarshalTo at the
					// current address. The offset then moves on by that type's SizeOf, because
					// this builder does not know how big the nested layout is.
					var nestedStructMarshalling = field.Invoke(MethodNames.MarshalTo, _uppReplaceMemoryBuilder.PtrPlusOffset()).ToStatement();
					IncrementOffsetBySizeOf(field.ReturnType);
					return nestedStructMarshalling;

				case MetadataType.Class:
					return BlockFor(MemoryWriteReference(field.Reference(), fieldType));

				case MetadataType.String:
					// A string is stored as the int that UnityNative strToPtr returns, and
					// UnmarshalFrom turns it back with strFromPtr.
					return BlockFor(MemoryWriteComplexInt(UnityNative("strToPtr").Invoke(field.Reference())));
				default:
					// Unsupported types do not stop code generation here. They emit a runtime
					// throw, which BuildMethod then uses as the entire method body.
					return ActionScriptAstNodeBuilder.ThrowError(UnsupportedFieldMessageFor(field).ToExpression());
			}
		}

		/// <summary>
		/// Only the read side has an array case. In MemoryWriteForField an array field reaches the
		/// default branch.
		/// </summary>
		private Statement MemoryReadForField(FieldDeclaration field)
		{
			var fieldType = TypeOf(field);

			if(fieldType.MetadataType == MetadataType.Array)
				return ArrayUnmarshallingFor(field, fieldType);
			return MemoryReadExpressionFor(field, fieldType).ToStatement();
		}

		private static TypeReference TypeOf(FieldDeclaration field)
		{
			return field.Definition().FieldType;
		}

		private Statement ArrayUnmarshallingFor(FieldDeclaration field, TypeReference fieldType)
		{
			// The array helper gets an int read taken at the current offset, together with the
			// field and its array type.
			return BlockFor(ArrayUnmarshallingFor(_uppReplaceMemoryBuilder.IntRead(), field.Reference(), (ArrayType) fieldType));
		}

		private Expression MemoryReadExpressionFor(FieldDeclaration field, TypeReference fieldType)
		{
			switch (fieldType.MetadataType)
			{
				case MetadataType.Char:
					return field.Assign(_uppReplaceMemoryBuilder.ByteRead());

				case MetadataType.Boolean:
					return field.Assign(_uppReplaceMemoryBuilder.IntRead().NotEqual(0.ToExpression()));

				case MetadataType.Single:
					return field.Assign(_uppReplaceMemoryBuilder.FloatRead());

				case MetadataType.Double:
					return field.Assign(_uppReplaceMemoryBuilder.DoubleRead());


				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.IntPtr:
					return field.Assign(_uppReplaceMemoryBuilder.IntRead());

				case MetadataType.Int16:
				case MetadataType.UInt16:
					return field.Assign(_uppReplaceMemoryBuilder.ShortRead());


				case MetadataType.Byte:
					return field.Assign(_uppReplaceMemoryBuilder.ByteRead());

				case MetadataType.ValueType:
					if (field.ReturnType.IsEnum())
						return field.Assign(EnumMemberReferenceBuilder.ValueOf(field.ReturnType.Clone(), _uppReplaceMemoryBuilder.IntRead()));
					// Unlike the other cases, this is not an assignment: it calls the nested
					// value's own UnmarshalFrom at the current address and then skips the offset
					// past that struct.
					var nestedStructUnmarshalling = field.Invoke(MethodNames.UnmarshalFrom, _uppReplaceMemoryBuilder.PtrPlusOffset());
					IncrementOffsetBySizeOf(field.ReturnType);
					return nestedStructUnmarshalling;

				case MetadataType.Class:
					// A class field is read back as an int and looked up through the base class's
					// marshalling map.
					return field.Assign(MarshallingBuilderBase.MarshallMapGetOb(_uppReplaceMemoryBuilder.IntRead()));

				case MetadataType.String:
					var reference = UnityNative("strFromPtr").Invoke(_uppReplaceMemoryBuilder.IntRead());
					return field.Assign(reference);

				default:
					// Unlike MarshalTo, an unsupported field here raises a C# exception during
					// conversion instead of emitting a throw into the output.
					throw Errors.NotSupported(field, UnsupportedFieldMessageFor(field));
			}
		}

		private static string UnsupportedFieldMessageFor(FieldDeclaration field)
		{
			return string.Format("Marshalling for field of struct with type {0} is not supported ({1}.{2}).", TypeOf(field), field.DeclaringType().Name, field.FieldName());
		}

		private static Statement BlockFor(IEnumerable<Statement> statements)
		{
			return new BlockStatement().WithStatements(statements);
		}

		private MethodDeclaration NewPublicVoidMethod(string methodName)
		{
			// Creates an empty public method with the shared pointer parameter name, using the
			// primitive builder's int and void types.
			return ActionScriptAstNodeBuilder.NewPublicMethod(methodName, Int(), ParameterName, new BlockStatement(), Void());
		}

		protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
		{
			get { return _uppReplaceMemoryBuilder; }
		}

		/// <summary>
		/// Names come from the method currently being built, so temporaries stay unique within that
		/// method.
		/// </summary>
		protected override string UniqueVariableName()
		{
			return _currentMethod.UniqueName();
		}

		private void IncrementOffsetBySizeOf(AstType valueType)
		{
			_uppReplaceMemoryBuilder.IncrementOffsetBy(StructMarshallingNodeBuilder.SizeOf(valueType));
		}

		private AstType Void()
		{
			return _primitiveTypeBuilder.Void();
		}

		private AstType Int()
		{
			return _primitiveTypeBuilder.Int();
		}

	    /// <summary>
	    /// Emits public const int SizeOf, set to the offset left by the last build. For fields int,
	    /// short and byte that is 4 + 2 + 1 = 7, with no padding. A nested struct adds its SizeOf
	    /// expression to that sum.
	    /// </summary>
	    public EntityDeclaration SizeOf()
	    {
            var sizeOfDeclaration = new FieldDeclaration();
	        sizeOfDeclaration.Variables.Add(new VariableInitializer("SizeOf", _uppReplaceMemoryBuilder.CurrentOffset));
            sizeOfDeclaration.ReturnType = Int();
	        sizeOfDeclaration.Modifiers = Modifiers.Public | Modifiers.Const;
            return sizeOfDeclaration;
	    }
	}
}
