/*
 * Adds Unity-style serialization support to types in the C# syntax tree being converted. For each
 * type that UnitySerializationLogic says should implement IDeserializable, it appends three public
 * void methods: Deserialize(SerializedStateReader), Serialize(SerializedStateWriter) and
 * RemapPPtrs(PPtrRemapper). Visiting stores the type and whether its base type also qualifies in
 * two fields, which the body builders then read; the builders must therefore run right after those
 * fields are set. Deserialize and Serialize walk the same serializable fields in the same order.
 * Each picks a reader or writer call from the field's type, and adds an Align call after bool,
 * byte or collections of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using Unity.SerializationLogic;
using Statement = ICSharpCode.NRefactory.CSharp.Statement;

namespace cil2as.Decompiler.Transforms
{
		internal class ImplementDeserializationSupport : DepthFirstAstTransform
		{
				private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
				/// <summary>
				/// Overwritten for every qualifying type, including nested ones, so it is only
				/// valid between its assignment and the three Members.Add calls below.
				/// </summary>
				private TypeDeclaration _currentType;
				private bool _baseClassShouldImplementIDeserializable;

				const string ReaderParameter = "reader";
				const string WriterParameterName = "writer";
				const string RemapperParameterName = "remapper";

				private const string IDeserializableMethodSuffix = "IDeserializable";
				private const string RemapMethodName = "RemapPPtrs";

				public ImplementDeserializationSupport (PrimitiveTypeBuilder primitiveTypeBuilder)
				{
						_primitiveTypeBuilder = primitiveTypeBuilder;
				}

				public override object VisitTypeDeclaration (TypeDeclaration typeDeclaration, object data)
				{
						// Children are visited first, so a nested type's visit finishes before
						// this type sets _currentType; setting the fields before this call would
						// let the nested visit overwrite them.
						base.VisitTypeDeclaration (typeDeclaration, data);
						if (!UnitySerializationLogic.ShouldImplementIDeserializable(typeDeclaration.Definition()))
								return null;

						_currentType = typeDeclaration;
						// When the base type also qualifies, the generated methods become
						// overrides that chain to the base, and the interface is not re-declared.
						_baseClassShouldImplementIDeserializable = UnitySerializationLogic.ShouldImplementIDeserializable(typeDeclaration.Definition().BaseType);
												
						// Only the topmost qualifying type in a hierarchy lists IDeserializable
						// among its base types.
						if (!_baseClassShouldImplementIDeserializable)
								_currentType.BaseTypes.Add (AstTypeFor ("UnityEngine.Serialization", IDeserializableMethodSuffix, true));
						
						_currentType.Members.Add (DeserializeImplementation ());
						_currentType.Members.Add (SerializeImplementation ());
						_currentType.Members.Add (RemapPPtrsImplementation ());
						
						return null;
				}

				MethodDeclaration DeserializeImplementation ()
				{
						var methodBody = new BlockStatement ();
						// Serialize enumerates the same SerializableFields sequence, so reads and
						// writes stay in matching order; any filter change affects both.
						foreach (var field in SerializableFields ()) {
								AddReadImplementationFor (field, methodBody);
								if (DoesSerializingTypeRequireAlign (TypeOf(field)))
										AddAlignInvocation (methodBody, ReaderParameter.ToIdentifier());
						}

						return NewSerializationMethodDeclaration ("Deserialize", "SerializedStateReader", ReaderParameter, methodBody);
				}

				static void AddAlignInvocation (BlockStatement methodBody, IdentifierExpression serializerExpression)
				{
						methodBody.Add(serializerExpression.Invoke("Align"));
				}

				/// <summary>
				/// Collections recurse on their element type: byte[] or List&lt;bool&gt; yields
				/// true, int[] yields false.
				/// </summary>
				static bool DoesSerializingTypeRequireAlign (TypeReference typeRef)
				{
						if (typeRef.MetadataType == MetadataType.Boolean)
								return true;
						if (typeRef.MetadataType == MetadataType.Byte)
								return true;
						if (UnitySerializationLogic.IsSupportedCollection(typeRef))
								return DoesSerializingTypeRequireAlign (CecilUtils.ElementTypeOfCollection(typeRef));
						return false;
				}

				/// <summary>
				/// Checks run in a fixed order and the first match wins: array, generic List,
				/// primitive, GUIStyle, types that should have had [Serializable], enum,
				/// UnityEngine object, AnimationCurve, Gradient, and finally a resolved type marked
				/// serializable. Anything else throws.
				/// </summary>
				static void AddReadImplementationFor (FieldDeclaration field, BlockStatement methodBody)
				{
						var fieldRef = field.Reference ();
						var readerRef = ReaderParameter.ToIdentifier();

						// A ComposedType return type is taken to be an array here; its BaseType is
						// the element type.
						var composedType = field.ReturnType as ComposedType;
						if (composedType != null) {
								//field of array type
								methodBody.AddAssignment (fieldRef, ReadArrayInvocation (composedType, readerRef));							
								return;
						}
						
						if (IsGenericList (field.ReturnType)) {
								methodBody.AddAssignment (fieldRef, ReadListInvocation (field.ReturnType, readerRef));
								return;
						}

						if (field.ReturnType is PrimitiveType) {
								methodBody.AddAssignment (fieldRef, readerRef.Invoke (ReaderMethodNameFor(field.ReturnType)));
								return;
						}

						if (UnityEngineTypePredicates.IsGUIStyle (TypeOf(field))) {
								methodBody.AddAssignment (fieldRef, readerRef.Invoke ("ReadGUIStyle"));
								return;
						}

						// The field is first assigned an empty value, and that same instance is
						// passed to ReadIDeserializable; the call's result is not assigned back.
						if (UnityEngineTypePredicates.ShouldHaveHadSerializableAttribute(TypeOf(field))) {
								methodBody.AddAssignment(fieldRef, EmptyValueOf(field.ReturnType));
								methodBody.Add(readerRef.Invoke("ReadIDeserializable", fieldRef.Clone()));
								return;
						}

						if (field.ReturnType.IsEnum()) {
								// Enums are stored as ints, so the int read back is turned into
								// the enum value through EnumMemberReferenceBuilder.ValueOf.
								methodBody.AddAssignment (fieldRef, EnumMemberReferenceBuilder.ValueOf (field.ReturnType.Clone(), readerRef.Invoke ("ReadInt")));
								return;
						}

						if (IsUnityEngineObject (TypeOf(field))) {
								methodBody.AddAssignment (fieldRef, readerRef.Invoke("ReadUnityEngineObject"	).CastTo(field.ReturnType.Clone()));
								return;
						}
							
						if (UnityEngineTypePredicates.IsAnimationCurve (TypeOf(field))) {
								methodBody.AddAssignment (fieldRef, readerRef.Invoke ("ReadAnimationCurve"));
								return;
						}

						if (UnityEngineTypePredicates.IsGradient (TypeOf(field))) {
								methodBody.AddAssignment (fieldRef, readerRef.Invoke ("ReadGradient"));
								return;
						}
						
						// Unlike the earlier ReadIDeserializable case, a fresh empty value is
						// passed in, and the returned object is cast and assigned to the field.
						if (ResolutionExtensions.CheckedResolve (TypeOf(field)).IsSerializable) {
								methodBody.AddAssignment (fieldRef, readerRef.Invoke("ReadIDeserializable", EmptyValueOfWithConstructorIfNeeded(field.ReturnType)).CastTo(field.ReturnType.Clone()));
								return;
						}

						throw Errors.NotSupported (field, "Cannot serialize fieldtype of " + field.ReturnType);
				}

				/// <summary>
				/// Starts from DefaultValueBuilder's empty value. When that builder says a
				/// constructor call is needed, it invokes the mangled name of the type's empty
				/// constructor on that value.
				/// </summary>
				static Expression EmptyValueOfWithConstructorIfNeeded (AstType fieldType)
				{
						var fieldTypeClone = fieldType.Clone ();
						var expr = EmptyValueOf (fieldTypeClone);
						if (NeedsConstructorInvocation (fieldType))
								expr = expr.Invoke (DefaultConstructorNameFor(fieldTypeClone));
						return expr;
				}
				
				static string DefaultConstructorNameFor (AstType type)
				{
						var defaultConstructor = DefaultValueBuilder.EmptyConstructorFor (type.MandatoryTypeReference ());
						return MangleMethodNames.MangledNameFor(defaultConstructor);
				}

				static bool NeedsConstructorInvocation (AstType fieldType)
				{
						return DefaultValueBuilder.NeedsConstructorInvocation(fieldType);
				}

				private static Expression EmptyValueOf (AstType fieldType)
				{
						return DefaultValueBuilder.EmptyValueOf(fieldType.Clone());
				}

				/// <summary>
				/// Puts a new list as the first argument. For List&lt;int&gt; the result is
				/// reader.ReadList(new List&lt;int&gt;(), reader.ReadInt).
				/// </summary>
				static InvocationExpression ReadListInvocation (AstType listType, IdentifierExpression readerRef)
				{
						var readList = ReadCollectionInvocation (GenericArgumentTypeOf (listType), readerRef, "List");
						readList.Arguments.InsertBefore (readList.Arguments.First (), NewGenericListOf(listType));
						return readList;
				}

				static ObjectCreateExpression NewGenericListOf (AstType listType)
				{
						// The creation expression carries the list type's default constructor as
						// an annotation plus type information for its Cecil reference.
						var newList = new ObjectCreateExpression (listType.Clone ()).WithAnnotation (listType.MandatoryTypeReference().MandatoryDefaultConstructor ());
						return newList.WithTypeInformation (listType.MandatoryTypeReference ());
				}

				/// <summary>
				/// Byte arrays become CLIByteArray.TakeOwnership(reader.ReadByteArray()); other
				/// arrays, such as int[], become CLIArray.TakeOwnership(typeof(int),
				/// reader.ReadArray(reader.ReadInt)).
				/// </summary>
				static InvocationExpression ReadArrayInvocation (ComposedType arrayType, IdentifierExpression readerRef)
				{
						var readArray = ReadCollectionInvocation (arrayType.BaseType, readerRef, "Array");
						if (IsByteArray (arrayType.BaseType))
								return CLIByteArray().Invoke("TakeOwnership", readArray);
						return CLIArray().Invoke ("TakeOwnership", new TypeOfExpression(arrayType.BaseType.Clone()), readArray);
				}

				static AstType CLIByteArray ()
				{
						return ActionScriptAstNodeBuilder.CLIByteArray();
				}

				static bool IsByteArray (AstType elementType)
				{
						var typeReference = elementType.OptionalTypeReference ();
						return typeReference != null && typeReference.MetadataType == MetadataType.Byte;
				}

				private static AstType CLIArray ()
				{
						return ActionScriptAstNodeBuilder.CLIArray();
				}

				/// <summary>
				/// collectionType is "Array" or "List" and forms the reader method name. The
				/// element reader is passed as a member reference, not called, so
				/// reader.ReadList(reader.ReadFloat) receives the function itself.
				/// </summary>
				static InvocationExpression ReadCollectionInvocation (AstType elementType, IdentifierExpression readerRef, string collectionType)
				{
						if (elementType.IsEnum ())
								return ReadEnumCollectionInvocation (elementType, readerRef, collectionType);

						if (ShouldCollectionCodePathsUseIDeserializable (elementType))
								return ReadIDeserializableCollectionInvocation (elementType, readerRef, collectionType);

						// The byte special case is only for arrays; a List<byte> falls through to
						// ReadList(reader.ReadByte).
						if (collectionType == "Array" && IsByteArray(elementType))
								return ReadByteArrayInvocation (readerRef);

						return readerRef.Invoke ("Read" + collectionType, readerRef.Clone().Member(ReaderMethodNameFor(elementType)) );
				}

				static InvocationExpression ReadByteArrayInvocation (IdentifierExpression readerRef)
				{
						return readerRef.Invoke("ReadByteArray");
				}

				static InvocationExpression ReadIDeserializableCollectionInvocation (AstType elementType, Expression readerRef, string collectionType)
				{
						return readerRef.Invoke ("ReadIDeserializable" + collectionType,
						                         DefaultValueBuilder.DefaultValueFunctionReferenceFor(elementType.Clone ()));
						
				}

				static InvocationExpression ReadEnumCollectionInvocation (AstType elementType, Expression readerRef, string collectionType)
				{
						return readerRef.Invoke ("ReadEnum" + collectionType,
						                         EnumMemberReferenceBuilder.ValueOfFunction(elementType.Clone()));
				}


				/// <summary>
				/// UnityEngine objects and GUIStyle elements are left out even if they qualify,
				/// because MethodSuffixFor gives them their own UnityEngineObject and GUIStyle
				/// reader and writer methods.
				/// </summary>
				static bool ShouldCollectionCodePathsUseIDeserializable (AstType elementType)
				{
						var elementTypeReference = elementType.MandatoryTypeReference ();
						return UnitySerializationLogic.ShouldImplementIDeserializable (elementTypeReference)
								&& !UnityEngineTypePredicates.IsUnityEngineObject(elementTypeReference)
								&& !UnityEngineTypePredicates.IsGUIStyle (elementTypeReference);
				}

				MethodDeclaration SerializeImplementation ()
				{
						var methodBody = new BlockStatement ();

						foreach (var field in SerializableFields()) {
							methodBody.Add (WriteInvocationFor (field));
							if (DoesSerializingTypeRequireAlign (TypeOf(field)))
								AddAlignInvocation (methodBody, WriterParameterName.ToIdentifier());
						}


						return NewSerializationMethodDeclaration ("Serialize", "SerializedStateWriter", WriterParameterName, methodBody);
				}

				/// <summary>
				/// Byte arrays are tested before other arrays so they go through WriteByteArray
				/// rather than the generic array path. Arrays pass their ElementsOf view, while
				/// lists pass the field itself. GUIStyle, AnimationCurve, Gradient and the other
				/// non-collection fields get their writer name from MethodSuffixFor.
				/// </summary>
				static Expression WriteInvocationFor (FieldDeclaration field)
				{
						var writerRef = WriterParameterName.ToIdentifier();

						var composedType = field.ReturnType as ComposedType;
						if (composedType != null && IsByteArray(composedType.BaseType))
								return writerRef.Invoke("WriteByteArray",
								                       CLIByteArray().Invoke("ElementsOf", field.Reference()));
						
						if (composedType != null) {
								return WriteCollectionInvocation ("Array",
								                                  composedType.BaseType,
								                                  writerRef,
								                                  CLIArray().Invoke ("ElementsOf", field.Reference()));
						}

						if (IsGenericList (field.ReturnType)) {
								return WriteCollectionInvocation ("List",
								                                  GenericArgumentTypeOf (field.ReturnType),
								                                  writerRef,
								                                  field);
						}
						
						if (field.ReturnType.IsEnum ()) {
								// Enums are written as their int value, matching the ReadInt used
								// when deserializing.
								return writerRef.Invoke("WriteInt", EnumMemberReferenceBuilder.Value(field.Reference()));
						} 
						
						var writerMethodName = WriterMethodNameFor (field.ReturnType);
						
						return writerRef.Invoke (writerMethodName,
						                         WriterMethodArgumentsFor (writerMethodName, field));
						
				}

				/// <summary>
				/// Order matters: field value, then null for struct fields, then typeof(field type)
				/// for IDeserializable writers. An IDeserializable struct T therefore becomes
				/// writer.WriteIDeserializable(field, null, typeof(T)).
				/// </summary>
				private static IEnumerable<Expression> WriterMethodArgumentsFor (string writerMethodName, FieldDeclaration field)
				{
						yield return field.Reference ();

						if (TypeOf(field).IsStruct())
								yield return new NullReferenceExpression();						
						
						if (IsDeserializableWriter (writerMethodName))
								yield return TypeExpressionFor (field);
				}

				static Expression TypeExpressionFor (FieldDeclaration field)
				{
						return TypeExpressionFor(field.ReturnType);
				}

				private static Expression TypeExpressionFor (AstType returnType)
				{
						return new TypeOfExpression(returnType.Clone());
				}

				private static bool IsDeserializableWriter (string writerMethodName)
				{
						return writerMethodName.EndsWith (IDeserializableMethodSuffix);
				}

				static Expression WriteCollectionInvocation (string writeMethodSuffix, AstType elementType, Expression writerRef, FieldDeclaration field)
				{
						return WriteCollectionInvocation (writeMethodSuffix, elementType, writerRef, field.Reference ());
				}

				/// <summary>
				/// Enum elements use WriteEnumX(field). IDeserializable elements use
				/// WriteIDeserializableX(field, typeof(element)). Any other element type uses
				/// WriteX(field, writer.WriteElem), passing the element writer as a function
				/// reference.
				/// </summary>
				static Expression WriteCollectionInvocation (string writeMethodSuffix, AstType elementType, Expression writerRef, Expression fieldRef)
				{
						if (elementType.IsEnum())
								return writerRef.Invoke("WriteEnum" + writeMethodSuffix, fieldRef);

						if (ShouldCollectionCodePathsUseIDeserializable (elementType))
								return writerRef.Invoke("WriteIDeserializable" + writeMethodSuffix, fieldRef, TypeExpressionFor(elementType));

						return writerRef.Invoke ("Write" + writeMethodSuffix, fieldRef, writerRef.Clone().Member(WriterMethodNameFor(elementType)));
				}

				/// <summary>
				/// The parameter type comes from the UnityEngine.Serialization namespace and the
				/// return type is void.
				/// </summary>
				private MethodDeclaration NewSerializationMethodDeclaration (string methodName, string simpleParameterTypeName, string parameterName, BlockStatement methodBody)
				{
						var md = ActionScriptAstNodeBuilder.NewPublicMethod
								(methodName,
									AstTypeFor("UnityEngine.Serialization", simpleParameterTypeName),
								 parameterName,
								 methodBody,
								 _primitiveTypeBuilder.Void());
						
						// The base call is inserted at the front of the body, so the base type's
						// fields are handled before this type's. This holds even when statements
						// are added to the body afterwards, as RemapPPtrs does.
						if (_baseClassShouldImplementIDeserializable) {
								md.Modifiers |= Modifiers.Override;
								methodBody.InsertFirst (new BaseReferenceExpression().Invoke (methodName, parameterName.ToIdentifier()));
						}

						md.AddAnnotation(new ImplementDeserializationSupportAnnotation());
						return md;
				}

				/// <summary>
				/// The method is created before its body is filled because collection fields need
				/// it to name their loop index.
				/// </summary>
				MethodDeclaration RemapPPtrsImplementation ()
				{
						var methodBody = new BlockStatement ();

						var method = NewSerializationMethodDeclaration (RemapMethodName, "PPtrRemapper", RemapperParameterName, methodBody);

						foreach (var field in RemappableFields()) 
						{
								var fieldType = field.Definition().FieldType;
								// Collection fields get a null-guarded loop over their elements;
								// other fields are remapped directly.
								methodBody.Add (UnitySerializationLogic.IsSupportedCollection(fieldType) ? RemappingStatementForCollectionField (field, method) : RemappingStatementForNonCollectionExpression(field.Reference(), fieldType, field.ReturnType));
						}
								
						return method;
				}

		
				/// <summary>
				/// Values that implement IDeserializable but are not UnityEngine objects remap
				/// their own contents through their RemapPPtrs. Everything else is replaced through
				/// the remapper.
				/// </summary>
				private Statement RemappingStatementForNonCollectionExpression(Expression targetExpression, TypeReference typeReference, AstType castTo)
				{
						if(UnitySerializationLogic.ShouldImplementIDeserializable(typeReference) && !IsUnityEngineObject(typeReference))
								return RemappingStatementForIDeserializable(targetExpression);			
			
						return RemappingStatementForSimpleField(targetExpression, castTo);
				}

				/// <summary>
				/// Generates if (target != null) { target.RemapPPtrs(remapper); }.
				/// </summary>
				private Statement RemappingStatementForIDeserializable (Expression targetExpression)
				{
						var isNotNull = targetExpression.Clone ().NotEqual (new NullReferenceExpression());

						var ifTrue = new BlockStatement ();

						ifTrue.Add(targetExpression.Invoke (RemapMethodName, RemapperIdentifier()).ToStatement());
						return new IfElseStatement (isNotNull, ifTrue); 
				}

				/// <summary>
				/// Generates field = (T)remapper.GetNewInstanceToReplaceOldInstance((T)field),
				/// casting both the argument and the result to the field type.
				/// </summary>
				private static Statement RemappingStatementForSimpleField(Expression targetExpression, AstType castTo)
				{
						return Assignment (targetExpression.Clone(), RemapperInvocation (targetExpression.Clone().CastTo(castTo.Clone()), castTo));
				}

		
				/// <summary>
				/// Generates if (field != null) { for (int i = 0; i &lt; field.elements.length;
				/// i++) { remap field.elements[i] } }. The index name comes from the method's
				/// UniqueName and the element type from the Cecil field type.
				/// </summary>
				private Statement RemappingStatementForCollectionField (FieldDeclaration field, MethodDeclaration method)
				{
						var index = method.UniqueName().ToIdentifier();

						var notNull = field.Reference().NotEqual (new NullReferenceExpression());

						var ifTrue = new BlockStatement();
						ifTrue.Statements.Add (new ForStatement {
								Initializers = { new VariableDeclarationStatement (_primitiveTypeBuilder.Int (), index.Identifier, 0.ToExpression()) },
								Condition = index.LessThan (ElementsOfCollectionField(field).Member ("length")),
								Iterators = {  new UnaryOperatorExpression(UnaryOperatorType.Increment, index.Clone()).ToStatement() },
								EmbeddedStatement = 
									new BlockStatement {
											RemappingStatementForNonCollectionExpression(ElementsOfCollectionField(field).Indexer (index.Clone()), (CecilUtils.ElementTypeOfCollection (field.Definition().FieldType)), ActionScriptAstNodeBuilder.AstTypeFor (CecilUtils.ElementTypeOfCollection (field.Definition().FieldType))) }
						});
						
						return new IfElseStatement (notNull, ifTrue);
				}

				private static MemberReferenceExpression ElementsOfCollectionField (FieldDeclaration field)
				{
						return field.Reference().Member("elements");
				}

				/// <summary>
				/// With a null expectedType the call is returned without a cast.
				/// </summary>
				private static Expression RemapperInvocation(Expression oldInstanceExpression, AstType expectedType)
				{
						var invocation = RemapperIdentifier().Invoke ("GetNewInstanceToReplaceOldInstance", oldInstanceExpression);
						if (expectedType != null)
								return invocation.CastTo (expectedType.Clone());
						return invocation;
				}

				private static IdentifierExpression RemapperIdentifier ()
				{
						return RemapperParameterName.ToIdentifier();
				}

				/// <summary>
				/// Fields with no Cecil definition are never remapped.
				/// </summary>
				private static bool IsRemappable (FieldDeclaration field)
				{
						var fieldDefinition = field.Definition();
						if (fieldDefinition == null)
								return false;
						return UnitySerializationLogic.ShouldFieldBePPtrRemapped (fieldDefinition);
				}

				private static bool IsUnityEngineObject (TypeReference fieldType)
				{
						return UnityEngineTypePredicates.IsUnityEngineObject (fieldType);
				}

				private static string ReaderMethodNameFor (AstType astType)
				{
						return "Read" + MethodSuffixFor(astType);
				}

				private static string WriterMethodNameFor (AstType astType)
				{
						return "Write" + MethodSuffixFor(astType);
				}

				/// <summary>
				/// A primitive gives its keyword in Pascal case, for example float gives Float and
				/// thus ReadFloat or WriteFloat. Other types are resolved and checked in order,
				/// first match winning; unmatched types throw.
				/// </summary>
				private static string MethodSuffixFor (AstType astType)
				{
						var primitive = astType as PrimitiveType;
						if (primitive != null)
								return primitive.Keyword.ToPascalCase();

						var fieldType = astType.MandatoryTypeReference().CheckedResolve();

						if (IsUnityEngineObject (fieldType))
								return "UnityEngineObject";

						if (UnityEngineTypePredicates.IsGUIStyle (fieldType))
								return "GUIStyle";

						if (UnitySerializationLogic.ShouldImplementIDeserializable (fieldType))
								return IDeserializableMethodSuffix;

						if (UnityEngineTypePredicates.IsAnimationCurve (fieldType))
								return "AnimationCurve";

						if (UnityEngineTypePredicates.IsGradient (fieldType))
								return "Gradient";

						throw Errors.NotSupported (astType, "MethodSuffixFor " + astType + " not implemented");
				}


				private static Statement Assignment(Expression left, Expression right)
				{
						return left.Assign (right).ToStatement();
				}

				/// <summary>
				/// Lazy and evaluated again on each enumeration against whatever _currentType holds
				/// at that moment.
				/// </summary>
				IEnumerable<FieldDeclaration> SerializableFields ()
				{
						return _currentType.Fields().Where (WillUnitySerialize);
				}

				IEnumerable<FieldDeclaration> RemappableFields ()
				{
						return _currentType.Fields().Where(IsRemappable);
				}

				static AstType AstTypeFor (string @namespace, string typeName, bool isInterface = false)
				{
						return ActionScriptAstNodeBuilder.AstTypeFor (@namespace, typeName, isInterface);
				}

				private static AstType GenericArgumentTypeOf (AstType type)
				{
						// Expects a SimpleType with exactly one type argument; the cast or Single
						// throws otherwise.
						return ((SimpleType) type).TypeArguments.Single ();
				}

				private static bool IsGenericList (AstType type)
				{
						var typeReference = type.OptionalTypeReference();
						return typeReference != null && CecilUtils.IsGenericList (typeReference);
				}

				/// <summary>
				/// Reads the Cecil field type from the declaration's Definition(); unlike
				/// IsRemappable, there is no null check here.
				/// </summary>
				private static TypeReference TypeOf (FieldDeclaration field)
				{
						return field.Definition().FieldType;
				}


				public static bool WillUnitySerialize (FieldDeclaration field)
				{
					return UnitySerializationLogic.WillUnitySerialize (field.Definition ());
				}
		}
}
