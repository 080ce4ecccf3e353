/*
 * Builds NRefactory C# syntax (statements and expressions) that move values into and out of a
 * native memory area reached through the UnityNative type's members. Scalar writes are routed
 * through an UPPReplaceMemoryBuilder: each value is first stored in a freshly named temporary,
 * then written from it. Object references become ids through marshallmap.getIdForObject. An array
 * is unmarshalled behind a null-pointer check: the code reads its element count, allocates the
 * array, fills it with a per-element loop or one bulk byte copy, then frees the native block.
 * Subclasses supply the name generator and the default memory builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;

using Statement = ICSharpCode.NRefactory.CSharp.Statement;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	/// <summary>
	/// Base for marshalling builders. Every temporary here takes its name from UniqueVariableName,
	/// so the generated locals depend on that implementation.
	/// </summary>
	abstract class MarshallingBuilderBase
	{
		readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		protected MarshallingBuilderBase(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		/// <summary>
		/// Called once per temporary declaration built by these helpers; its result becomes the
		/// variable name verbatim.
		/// </summary>
		protected abstract string UniqueVariableName();

		protected VariableDeclarationStatement IntVariableDeclaration(string name, Expression initializer = null)
		{
			return VariableDeclaration(_primitiveTypeBuilder.Int(), name, initializer);
		}

		protected static VariableDeclarationStatement VariableDeclaration(AstType type, string name, Expression initializer = null)
		{
			return new VariableDeclarationStatement(type, name, initializer);
		}

		protected IEnumerable<Statement> MemoryWriteReference(Expression reference, TypeReference referenceType)
		{
			return MemoryWriteComplexInt(MarshallMapGetId(reference, referenceType));
		}

		/// <summary>
		/// Builds UnityNative.marshallmap.getIdForObject(x). For a type that Corlib.IsSystemType
		/// accepts, x is expression.GetClass(); otherwise x is the expression itself.
		/// </summary>
		protected static Expression MarshallMapGetId(Expression expression, TypeReference expressionType)
		{
			var obj = !Corlib.IsSystemType(expressionType)
				          ? expression
				          : expression.Invoke("GetClass");
			return UnityNativeMarshallMap("getIdForObject", obj);
		}

		protected IEnumerable<Statement> MemoryWriteComplexInt(Expression expression)
		{
			return MemoryWriteComplexIntUsing(UppReplaceMemoryBuilder, expression);
		}

		protected IEnumerable<Statement> MemoryWriteComplexFloatUsing(UPPReplaceMemoryBuilder builder,
		                                                              Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Single(), builder.FloatWrite);
		}

		protected IEnumerable<Statement> MemoryWriteComplexIntUsing(UPPReplaceMemoryBuilder builder,
		                                                            Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Int(), builder.IntWrite);
		}

		protected IEnumerable<Statement> MemoryWriteComplexByteUsing(UPPReplaceMemoryBuilder builder,
		                                                             Expression expression)
		{
			// The temporary is declared as int even though the builder's ByteWrite performs the
			// store.
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Int(), builder.ByteWrite);
		}

		/// <summary>
		/// A null literal or default(...) becomes a single write of literal 0 with no temporary.
		/// Anything else yields two statements: a temporary declared and initialized to the
		/// expression, then a write of that temporary. Because this is an iterator, the name is
		/// requested only when enumerated, and each enumeration requests a new one.
		/// </summary>
		IEnumerable<Statement> MemoryComplexWrite(Expression expression, AstType type,
		                                          Func<Expression, Statement> write)
		{
			if (expression is NullReferenceExpression || expression is DefaultValueExpression)
			{
				yield return write(new PrimitiveExpression(0));
				yield break;
			}

			var temporary = UniqueVariableDeclarationOf(type, expression);
			yield return temporary;
			yield return write(temporary.Reference());
		}

		protected VariableDeclarationStatement UniqueIntVariableInitializedTo(Expression initializer)
		{
			return IntVariableDeclaration(UniqueVariableName(), initializer);
		}

		protected VariableDeclarationStatement UniqueVariableDeclarationOf(AstType type, Expression initializer)
		{
			return VariableDeclaration(type, UniqueVariableName(), initializer);
		}

		abstract protected UPPReplaceMemoryBuilder UppReplaceMemoryBuilder { get; }

		/// <summary>
		/// Builds UnityNative.marshallmap.getObjectWithId(expression), the lookup from an id back
		/// to an object.
		/// </summary>
		protected static InvocationExpression MarshallMapGetOb(Expression expression)
		{
			return UnityNativeMarshallMap("getObjectWithId", expression);
		}

		static InvocationExpression UnityNativeMarshallMap(string methodName, Expression reference)
		{
			return UnityNative("marshallmap").Invoke(methodName, reference);
		}

		/// <summary>
		/// Public so other builders can reach UnityNative members such as heap, free or currentSP
		/// through the same type reference.
		/// </summary>
		public static MemberReferenceExpression UnityNative(string memberName)
		{
			return AstTypeFor("com.unity", "UnityNative").Member(memberName);
		}

		static AstType AstTypeFor(string @namespace, string name)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, name, false);
		}

		protected static InvocationExpression UnityNativeFree(Expression e)
		{
			return UnityNative("free").Invoke(e);
		}

		protected static Expression DataPtrFor(string parameterName)
		{
			return DataPtrVariableNameFor(parameterName).ToIdentifier();
		}

		/// <summary>
		/// Pure string suffixing, so the name is not unique: "data" always gives "data_ptr", which
		/// must match any declaration made under that name.
		/// </summary>
		protected static string DataPtrVariableNameFor(string parameterName)
		{
			return parameterName + "_ptr";
		}

		protected VariableDeclarationStatement LengthInBytesVariableDeclarationFor(ParameterDeclaration parameter,
		                                                                           Expression initializer)
		{
			return LengthInBytesVariableDeclarationFor(parameter.Name, initializer);
		}

		protected VariableDeclarationStatement LengthInBytesVariableDeclarationFor(string parameterName,
		                                                                           Expression initializer)
		{
			return IntVariableDeclaration(LengthInBytesVariableNameFor(parameterName), initializer);
		}

		/// <summary>
		/// Like DataPtrVariableNameFor: "data" gives "data_lengthInBytes" on every call.
		/// </summary>
		protected static string LengthInBytesVariableNameFor(string name)
		{
			return name + "_lengthInBytes";
		}

		protected static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		protected static Expression GetStringFromPtr(Expression ptr)
		{
			return UnityNative("get_string_from_ptr").Invoke(ptr);
		}

		/// <summary>
		/// Only value-type element types produce statements; for a reference element type the
		/// sequence is empty, so the loop body holds at most the builder's pending pointer
		/// increment.
		/// </summary>
		protected IEnumerable<Statement> ArrayElementUnmarshalling(UPPReplaceMemoryBuilder memoryBuilder, Expression array,
		                                                           Expression loopVariable, TypeReference arrayType,
		                                                           Expression sizeOfElementVariable)
		{
			var arrayElement = new IndexerExpression(array, loopVariable);

			if (arrayType.GetElementType().IsValueType)
				foreach (var statement in ValueTypeArrayElementUnmarshalling(memoryBuilder, arrayElement, sizeOfElementVariable)) yield return statement;
		}

		IEnumerable<Statement> ValueTypeArrayElementUnmarshalling(UPPReplaceMemoryBuilder memoryBuilder,
		                                                          IndexerExpression arrayElement,
		                                                          Expression sizeOfElementVariable)
		{
			// Emits element.UnmarshalFrom(ptr) and then advances the builder's pointer by the
			// element size, so the next iteration reads the following element.
			yield return
				StructMarshallingInvocation(arrayElement, "UnmarshalFrom", memoryBuilder).ToStatement();
			yield return PtrIncrementByExpression(memoryBuilder, sizeOfElementVariable);
		}

		static Statement Assignment(Expression lhs, Expression rhs)
		{
			return lhs.Assign(rhs).ToStatement();
		}

		protected static Statement PtrIncrementByExpression(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			// The size expression is cloned because an NRefactory node can sit under only one
			// parent, and the same size variable reference is reused for every generated
			// increment.
			return builder.Ptr().PlusAssign(expression.Clone()).ToStatement();
		}

		protected static InvocationExpression StructMarshallingInvocation(Expression expression, string methodName,
		                                                                  UPPReplaceMemoryBuilder builder)
		{
			return expression.Invoke(methodName, builder.Ptr());
		}

		/// <summary>
		/// Produces for (int i = 0; i &lt; arrayLength; i++) { element statements }.
		/// elementMarshalling runs before HasOutstandingPtrIncrement is checked, so any increment
		/// those statements leave pending is flushed at the end of each iteration.
		/// </summary>
		protected ForStatement ArrayMarshallingLoop(UPPReplaceMemoryBuilder builder, Expression array,
		                                            Expression arrayLength,
		                                            Func<Expression, IEnumerable<Statement>> elementMarshalling)
		{
			var forLoopVariable = UniqueIntVariableInitializedTo(0.ToExpression());
			var forBlock = new BlockStatement();
			forBlock.AddRange(elementMarshalling(forLoopVariable.Reference()));
			if (builder.HasOutstandingPtrIncrement) forBlock.Add(builder.PtrVariableIncrement());

			var forStatement = new ForStatement();
			forStatement.Initializers.Add(forLoopVariable);
			forStatement.Condition = forLoopVariable.Reference().LessThan(arrayLength);
			forStatement.Iterators.Add(forLoopVariable.Reference().PostIncrement().ToStatement());
			forStatement.EmbeddedStatement = forBlock;
			return forStatement;
		}

		/// <summary>
		/// Generated shape: int a = source; int b = a; if (b != 0) { count and size declarations;
		/// pointer increment; array = new T[count]; fill; int f = currentSP - 4; store a at f;
		/// free(f) }. A zero pointer leaves the array variable untouched.
		/// </summary>
		protected Statement[] ArrayUnmarshallingFor(Expression arrayPtrSource, Expression array, ArrayType arrayType)
		{
			var arrayPtr = UniqueIntVariableInitializedTo(arrayPtrSource);
			// The memory builder reads through and advances this copy, while arrayPtr keeps the
			// original address that is later handed to free.
			var nullCheckVariable = UniqueIntVariableInitializedTo(arrayPtr.Reference());
			var memoryBuilder = new UPPReplaceMemoryBuilder(nullCheckVariable.VariableName());
			// The count's name comes from the null-check variable plus "_elementCount", not from
			// UniqueVariableName. The count read is built before the pointer increment that
			// follows it in the block.
			var arrayElementCount = IntVariableDeclaration(nullCheckVariable.VariableName() + "_elementCount",
			                                               memoryBuilder.IntRead());
			var freeArgsPtr = UniqueIntVariableInitializedTo(CurrentStackPointer().Minus(4));

			List<Statement> variableInitializers;
			// Any size variable is appended after the count, so inside the block the count is
			// declared first.
			var sizeOfElementVariable = SizeOfElementVariable(arrayType, variableInitializers = new List<Statement> {arrayElementCount});

			// Byte arrays are filled by one bulk copy from the heap starting at the null-check
			// variable. Other arrays use ArrayMarshallingLoop. The free call receives a stack slot
			// four bytes below currentSP that holds the original array pointer.
			return new Statement[]
			       {
				       arrayPtr,
				       nullCheckVariable,
				       new IfElseStatement
				       {
					       Condition = nullCheckVariable.Reference().NotEqual(0.ToExpression()),
					       TrueStatement = Block(variableInitializers,
					                             memoryBuilder.PtrVariableIncrement().ToStatement(),
					                             array.Clone().Assign(new ArrayCreateExpression
					                                                  {
						                                                  Type = AstTypeFor(arrayType.ElementType),
						                                                  Arguments =
						                                                  {
							                                                  arrayElementCount.Reference()
						                                                  }
					                                                  }.WithTypeInformation(arrayType)).ToStatement(),
					                             arrayType.IsByteArray() ? ReadBytesFromHeap(array.Clone(), nullCheckVariable.Reference(), arrayElementCount.Reference()) : ArrayMarshallingLoop(memoryBuilder, array.Clone(), arrayElementCount.Reference(), loopVariable => ArrayElementUnmarshalling(memoryBuilder, array.Clone(), loopVariable, arrayType, sizeOfElementVariable)),
					                             freeArgsPtr,
					                             new UPPReplaceMemoryBuilder(freeArgsPtr.VariableName()).IntWrite(arrayPtr.Reference()),
											UnityNativeFree(freeArgsPtr.Reference()).ToStatement()
					             )
				       }
			       };
		}

		/// <summary>
		/// Returns null unless the element's MetadataType is ValueType; Cecil gives primitives such
		/// as int their own MetadataType (Int32), so they get no size variable.
		/// </summary>
		protected Expression SizeOfElementVariable(ArrayType arrayType, List<Statement> variableInitializers)
		{
			Expression sizeOfElementVariable = null; 
			if (arrayType.ElementType.MetadataType == MetadataType.ValueType)
			{
				var sizeVariable = UniqueIntVariableInitializedTo(StructMarshallingNodeBuilder.SizeOf(arrayType.ElementType));
				variableInitializers.Add(sizeVariable);
				sizeOfElementVariable = sizeVariable.Reference();
			}
			return sizeOfElementVariable;
		}

		/// <summary>
		/// Sets heap.position to the running pointer, then calls heap.writeBytes(array.elements, 0,
		/// length), copying the array's bytes into the heap at that position.
		/// </summary>
		protected Statement WriteBytesToHeap(Expression array, Expression arrayRunningPtr, Expression lengthVariable)
		{
			var block = new BlockStatement();
			block.Add(UnityNative("heap").Member("position").Assign(arrayRunningPtr));
			block.Add(UnityNative("heap").Invoke("writeBytes",
                           array.Member("elements"),
                           0.ToExpression(),
                           lengthVariable));
			return block;
		}

		/// <summary>
		/// The reverse direction: array.elements.writeBytes(heap, ptr, length) copies length bytes
		/// of the heap, starting at offset ptr, into the array's byte storage.
		/// </summary>
		Statement ReadBytesFromHeap(Expression array, Expression arrayRunningPtr, Expression lengthVariable)
		{
			return array.Member("elements").Invoke("writeBytes",
			                                       UnityNative("heap"),
			                                       arrayRunningPtr,
			                                       lengthVariable).ToStatement();
		}

		/// <summary>
		/// The enum is written as its underlying value through the same int temporary path.
		/// </summary>
		protected IEnumerable<Statement> MemoryWriteEnum(Expression enumExpression)
		{
			return MemoryWriteComplexInt(EnumMemberReferenceBuilder.Value(enumExpression));
		}

		protected static MemberReferenceExpression CurrentStackPointer()
		{
			return UnityNative("currentSP");
		}

		/// <summary>
		/// Each argument may be an Expression (wrapped as a statement), a Statement, or a statement
		/// sequence; the pieces keep the argument order.
		/// </summary>
		protected static Statement Block(params object[] objs)
		{
			var blockStatement = new BlockStatement();
			blockStatement.AddRange(objs.SelectMany(StatementsFrom));
			return blockStatement;
		}

		/// <summary>
		/// A null item matches none of the casts, so it raises the ArgumentException like any
		/// unsupported type.
		/// </summary>
		static IEnumerable<Statement> StatementsFrom(object o)
		{
			var expression = o as Expression;
			if (expression != null) return Cons(expression.ToStatement());

			var statement = o as Statement;
			if (statement != null) return Cons(statement);

			var statements = o as IEnumerable<Statement>;
			if (statements != null) return statements;

			throw new ArgumentException(string.Format("Unsupported type {0}", o), "o");
		}

		/// <summary>
		/// Lazily yields exactly one element, letting a single statement join a SelectMany of
		/// sequences.
		/// </summary>
		protected static IEnumerable<T> Cons<T>(T element)
		{
			yield return element;
		}

	}
}
