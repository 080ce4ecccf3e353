using System;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;
using Mono.Cecil;
using Attribute = ICSharpCode.NRefactory.CSharp.Attribute;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Lookups on any expression go through the one visitor built here; the visitor keeps only the
	/// provider, and the cached results live on the AST nodes themselves.
	/// </summary>
	internal class TypeInference
	{
		private readonly TypeInferenceVisitor _typeInferenceVisitor;

		public TypeInference( ITypeSystemProvider typeSystemProvider )
		{
			_typeInferenceVisitor = new TypeInferenceVisitor(typeSystemProvider);
		}

		public TypeReference TypeOf(Expression expression)
		{
			return _typeInferenceVisitor.TypeOf( expression );
		}

		public bool IsPrimitiveNumber( AstType astType )
		{
			var typeRef = astType.OptionalTypeReference();
			// A type whose reference cannot be obtained (OptionalTypeReference returning null)
			// counts as not a number instead of failing.
			return typeRef != null && typeRef.IsPrimitiveNumber();
		}

		/// <summary>
		/// Implements the whole visitor interface, but null from a visit means the type is unknown.
		/// The data argument is never read; InferTypeOf passes null.
		/// </summary>
		private class TypeInferenceVisitor : IAstVisitor<object, TypeReference>
		{
			private readonly ITypeSystemProvider _typeSystemProvider;

			public TypeInferenceVisitor( ITypeSystemProvider typeSystemProvider )
			{
				_typeSystemProvider = typeSystemProvider;
			}

			/// <summary>
			/// The visit methods call this recursively on sub-expressions rather than InferTypeOf.
			/// As a result, operands inspected while typing an outer node are annotated too, and
			/// the same node is not inferred twice.
			/// </summary>
			public TypeReference TypeOf(Expression expression)
			{
				// A TypeInformation annotation is the cache. It counts only when its InferredType
				// is set.
				var typeInfo = expression.Annotation<TypeInformation>();
				if (typeInfo != null)
				{
					if (typeInfo.InferredType != null)
						return typeInfo.InferredType;

					// An annotation with a null InferredType is dropped first, so the one added
					// below does not sit beside a stale, empty entry.
					expression.RemoveAnnotations<TypeInformation>();
				}
						
				// Null results are not cached, so an expression of unknown type is inferred again
				// on every call.
				var type = InferTypeOf(expression);
				if (type != null)
					expression.AddAnnotation(new TypeInformation(type));
				return type;
			}

			private TypeReference InferTypeOf(Expression expression)
			{
				var ilv = expression.Annotation<ILVariable>();
				if (ilv != null)
					return ilv.Type;

				var field = expression.Annotation<FieldReference>();
				if (field != null)
					return field.FieldType;

				var property = expression.Annotation<PropertyReference>();
				if (property != null)
					return property.PropertyType;

				var method = expression.Annotation<MethodReference>();
				if (method != null)
					return method.ReturnType;

				// Falls through to the Visit method matching the node's concrete type only when no
				// annotation gave an answer.
				return expression.AcceptVisitor(this, null);
			}	

			public TypeReference VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
			{
				// The result is always the left operand's type, whatever the operator. For
				// example, both a + b and a == b with an int a yield Int32, and a null-typed left
				// operand yields null even if the right one is known.
				return TypeOf(binaryOperatorExpression.Left);
			}

			public TypeReference VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
			{
				// Resolved from the nearest enclosing TypeDeclaration through the Definition
				// extension, not from any annotation on the node.
				return thisReferenceExpression.Enclosing<TypeDeclaration>().Definition();
			}

			public TypeReference VisitPrimitiveExpression(PrimitiveExpression primitiveExpression, object data)
			{
				// The boxed literal value's runtime type is translated by MapType. For example, 42
				// is an int, giving TypeCode.Int32 and then TypeSystem.Int32. Value must be
				// non-null for GetType, and a decimal or other unlisted literal makes MapType
				// throw.
				return MapType(primitiveExpression.Value.GetType());
			}

			public TypeReference VisitConditionalExpression(ConditionalExpression conditionalExpression, object data)
			{
				// Takes the true branch's type, falling back to the false branch only when the
				// first is null. For example, in c ? null : x the null literal yields null, so x's
				// type is used. Both branches may be annotated as a side effect.
				return TypeOf(conditionalExpression.TrueExpression) ?? TypeOf(conditionalExpression.FalseExpression);
			}

			public TypeReference VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
			{
				// The operand's type is passed through unchanged; for -x and !b that is simply the
				// type of x or b.
				return TypeOf(unaryOperatorExpression.Expression);
			}

			public TypeReference VisitCastExpression(CastExpression castExpression, object data)
			{
				// The written target type decides the result, not the operand.
				// OptionalTypeReference may yield null, which propagates as unknown.
				return castExpression.Type.OptionalTypeReference();
			}

			public TypeReference VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
			{
				// Same rule as a cast: the type named in default(T), or null if it carries no
				// reference.
				return defaultValueExpression.Type.OptionalTypeReference();
			}

			/// <summary>
			/// Every visit method from here to the end returns null, except VisitIndexerExpression.
			/// Callers of TypeOf must therefore treat null as a normal outcome.
			/// </summary>
			public TypeReference VisitStackAllocExpression(StackAllocExpression stackAllocExpression, object data)
			{
				return null;
			}

			public TypeReference VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
			{
				return null;
			}

			public TypeReference VisitTypeReferenceExpression(TypeReferenceExpression typeReferenceExpression, object data)
			{
				return null;
			}

			public TypeReference VisitPointerReferenceExpression(PointerReferenceExpression pointerReferenceExpression, object data)
			{
				return null;
			}

			public TypeReference VisitSizeOfExpression(SizeOfExpression sizeOfExpression, object data)
			{
				return null;
			}

			public TypeReference VisitCheckedExpression(CheckedExpression checkedExpression, object data)
			{
				return null;
			}

			public TypeReference VisitDirectionExpression(DirectionExpression directionExpression, object data)
			{
				return null;
			}

			/// <summary>
			/// Identifiers, member references and invocations get a type only through the
			/// annotations checked in InferTypeOf. Reaching these visits means no such annotation
			/// was present.
			/// </summary>
			public TypeReference VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
			{
				return null;
			}

			public TypeReference VisitIndexerExpression(IndexerExpression indexerExpression, object data)
			{
				// An array target yields its element type. Non-array targets and targets of
				// unknown type yield null.
				var targetTypeRef = TypeOf(indexerExpression.Target);
				if (targetTypeRef is ArrayType)
					return ((ArrayType) targetTypeRef).ElementType;

				return null;
			}

			public TypeReference VisitInvocationExpression(InvocationExpression invocationExpression, object data)
			{
				return null;
			}

			public TypeReference VisitIsExpression(IsExpression isExpression, object data)
			{
				return null;
			}

			public TypeReference VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
			{
				return null;
			}

			public TypeReference VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
			{
				return null;
			}

			public TypeReference VisitNamedArgumentExpression(NamedArgumentExpression namedArgumentExpression, object data)
			{
				return null;
			}

			public TypeReference VisitNamedExpression(NamedExpression namedExpression, object data)
			{
				return null;
			}

			public TypeReference VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
			{
				return null;
			}

			public TypeReference VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
			{
				return null;
			}

			public TypeReference VisitAnonymousTypeCreateExpression(AnonymousTypeCreateExpression anonymousTypeCreateExpression, object data)
			{
				return null;
			}

			public TypeReference VisitParenthesizedExpression(ParenthesizedExpression parenthesizedExpression, object data)
			{
				// The inner expression is not consulted, so (x) has no inferred type unless the
				// parenthesized node itself carries an annotation.
				return null;
			}

			public TypeReference VisitUncheckedExpression(UncheckedExpression uncheckedExpression, object data)
			{
				return null;
			}

			public TypeReference VisitEmptyExpression(EmptyExpression emptyExpression, object data)
			{
				return null;
			}

			public TypeReference VisitQueryExpression(QueryExpression queryExpression, object data)
			{
				return null;
			}

			public TypeReference VisitQueryContinuationClause(QueryContinuationClause queryContinuationClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryFromClause(QueryFromClause queryFromClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryLetClause(QueryLetClause queryLetClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryWhereClause(QueryWhereClause queryWhereClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryJoinClause(QueryJoinClause queryJoinClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryOrderClause(QueryOrderClause queryOrderClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryOrdering(QueryOrdering queryOrdering, object data)
			{
				return null;
			}

			public TypeReference VisitQuerySelectClause(QuerySelectClause querySelectClause, object data)
			{
				return null;
			}

			public TypeReference VisitQueryGroupClause(QueryGroupClause queryGroupClause, object data)
			{
				return null;
			}

			public TypeReference VisitAttribute(Attribute attribute, object data)
			{
				return null;
			}

			public TypeReference VisitAttributeSection(AttributeSection attributeSection, object data)
			{
				return null;
			}

			public TypeReference VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitUsingAliasDeclaration(UsingAliasDeclaration usingAliasDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitExternAliasDeclaration(ExternAliasDeclaration externAliasDeclaration, object data)
			{
				return null;
			}

			/// <summary>
			/// Statement, declaration, type-syntax and trivia nodes are not expressions, so TypeOf
			/// never passes them here. These members exist only to satisfy IAstVisitor and all
			/// yield null.
			/// </summary>
			public TypeReference VisitBlockStatement(BlockStatement blockStatement, object data)
			{
				return null;
			}

			public TypeReference VisitBreakStatement(BreakStatement breakStatement, object data)
			{
				return null;
			}

			public TypeReference VisitCheckedStatement(CheckedStatement checkedStatement, object data)
			{
				return null;
			}

			public TypeReference VisitContinueStatement(ContinueStatement continueStatement, object data)
			{
				return null;
			}

			public TypeReference VisitDoWhileStatement(DoWhileStatement doWhileStatement, object data)
			{
				return null;
			}

			public TypeReference VisitEmptyStatement(EmptyStatement emptyStatement, object data)
			{
				return null;
			}

			public TypeReference VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
			{
				return null;
			}

			public TypeReference VisitFixedStatement(FixedStatement fixedStatement, object data)
			{
				return null;
			}

			public TypeReference VisitForeachStatement(ForeachStatement foreachStatement, object data)
			{
				return null;
			}

			public TypeReference VisitForStatement(ForStatement forStatement, object data)
			{
				return null;
			}

			public TypeReference VisitGotoCaseStatement(GotoCaseStatement gotoCaseStatement, object data)
			{
				return null;
			}

			public TypeReference VisitGotoDefaultStatement(GotoDefaultStatement gotoDefaultStatement, object data)
			{
				return null;
			}

			public TypeReference VisitGotoStatement(GotoStatement gotoStatement, object data)
			{
				return null;
			}

			public TypeReference VisitIfElseStatement(IfElseStatement ifElseStatement, object data)
			{
				return null;
			}

			public TypeReference VisitLabelStatement(LabelStatement labelStatement, object data)
			{
				return null;
			}

			public TypeReference VisitLockStatement(LockStatement lockStatement, object data)
			{
				return null;
			}

			public TypeReference VisitReturnStatement(ReturnStatement returnStatement, object data)
			{
				return null;
			}

			public TypeReference VisitSwitchStatement(SwitchStatement switchStatement, object data)
			{
				return null;
			}

			public TypeReference VisitSwitchSection(SwitchSection switchSection, object data)
			{
				return null;
			}

			public TypeReference VisitCaseLabel(CaseLabel caseLabel, object data)
			{
				return null;
			}

			public TypeReference VisitThrowStatement(ThrowStatement throwStatement, object data)
			{
				return null;
			}

			public TypeReference VisitTryCatchStatement(TryCatchStatement tryCatchStatement, object data)
			{
				return null;
			}

			public TypeReference VisitCatchClause(CatchClause catchClause, object data)
			{
				return null;
			}

			public TypeReference VisitUncheckedStatement(UncheckedStatement uncheckedStatement, object data)
			{
				return null;
			}

			public TypeReference VisitUnsafeStatement(UnsafeStatement unsafeStatement, object data)
			{
				return null;
			}

			public TypeReference VisitUsingStatement(UsingStatement usingStatement, object data)
			{
				return null;
			}

			public TypeReference VisitVariableDeclarationStatement(VariableDeclarationStatement variableDeclarationStatement, object data)
			{
				return null;
			}

			public TypeReference VisitWhileStatement(WhileStatement whileStatement, object data)
			{
				return null;
			}

			public TypeReference VisitYieldBreakStatement(YieldBreakStatement yieldBreakStatement, object data)
			{
				return null;
			}

			public TypeReference VisitYieldReturnStatement(YieldReturnStatement yieldReturnStatement, object data)
			{
				return null;
			}

			public TypeReference VisitAccessor(Accessor accessor, object data)
			{
				return null;
			}

			public TypeReference VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitConstructorInitializer(ConstructorInitializer constructorInitializer, object data)
			{
				return null;
			}

			public TypeReference VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitEnumMemberDeclaration(EnumMemberDeclaration enumMemberDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitEventDeclaration(EventDeclaration eventDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitCustomEventDeclaration(CustomEventDeclaration customEventDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitVariableInitializer(VariableInitializer variableInitializer, object data)
			{
				return null;
			}

			public TypeReference VisitFixedFieldDeclaration(FixedFieldDeclaration fixedFieldDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitFixedVariableInitializer(FixedVariableInitializer fixedVariableInitializer, object data)
			{
				return null;
			}

			public TypeReference VisitSyntaxTree(SyntaxTree compilationUnit, object data)
			{
				return null;
			}

			public TypeReference VisitSimpleType(SimpleType simpleType, object data)
			{
				return null;
			}

			public TypeReference VisitMemberType(MemberType memberType, object data)
			{
				return null;
			}

			public TypeReference VisitComposedType(ComposedType composedType, object data)
			{
				return null;
			}

			public TypeReference VisitArraySpecifier(ArraySpecifier arraySpecifier, object data)
			{
				return null;
			}

			public TypeReference VisitPrimitiveType(PrimitiveType primitiveType, object data)
			{
				return null;
			}

			public TypeReference VisitComment(Comment comment, object data)
			{
				return null;
			}

			public TypeReference VisitNewLine(NewLineNode newLineNode, object data)
			{
				return null;
			}

			public TypeReference VisitWhitespace(WhitespaceNode whitespaceNode, object data)
			{
				return null;
			}

			public TypeReference VisitText(TextNode textNode, object data)
			{
				return null;
			}

			public TypeReference VisitPreProcessorDirective(PreProcessorDirective preProcessorDirective, object data)
			{
				return null;
			}

			public TypeReference VisitDocumentationReference(DocumentationReference documentationReference, object data)
			{
				return null;
			}

			public TypeReference VisitTypeParameterDeclaration(TypeParameterDeclaration typeParameterDeclaration, object data)
			{
				return null;
			}

			public TypeReference VisitConstraint(Constraint constraint, object data)
			{
				return null;
			}

			public TypeReference VisitCSharpTokenNode(CSharpTokenNode cSharpTokenNode, object data)
			{
				return null;
			}

			public TypeReference VisitIdentifier(Identifier identifier, object data)
			{
				return null;
			}

			public TypeReference VisitPatternPlaceholder(AstNode placeholder, Pattern pattern, object data)
			{
				return null;
			}

			public TypeReference VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
			{
				return null;
			}

			public TypeReference VisitUndocumentedExpression(UndocumentedExpression undocumentedExpression, object data)
			{
				return null;
			}

			public TypeReference VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
			{
				return null;
			}

			public TypeReference VisitArrayInitializerExpression(ArrayInitializerExpression arrayInitializerExpression, object data)
			{
				return null;
			}

			public TypeReference VisitAsExpression(AsExpression asExpression, object data)
			{
				return null;
			}

			public TypeReference VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
			{
				return null;
			}

			public TypeReference VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression, object data)
			{
				return null;
			}

			/// <summary>
			/// Covers only the CLR types a PrimitiveExpression literal can box as: the integral
			/// types, bool, char, float, double and string. The result is the matching entry of the
			/// current Cecil TypeSystem.
			/// </summary>
			private TypeReference MapType(Type primitiveType)
			{
				switch (Type.GetTypeCode(primitiveType))
				{
					case TypeCode.Byte: return TypeSystem.Byte;
					case TypeCode.SByte: return TypeSystem.SByte;
					case TypeCode.Boolean: return TypeSystem.Boolean;
					case TypeCode.Char: return TypeSystem.Char;
					case TypeCode.Int16: return TypeSystem.Int16;
					case TypeCode.UInt16: return TypeSystem.UInt16;
					case TypeCode.Int32: return TypeSystem.Int32;
					case TypeCode.UInt32: return TypeSystem.UInt32;
					case TypeCode.Int64: return TypeSystem.Int64;
					case TypeCode.UInt64: return TypeSystem.UInt64;
					case TypeCode.Single: return TypeSystem.Single;
					case TypeCode.Double: return TypeSystem.Double;
					case TypeCode.String: return TypeSystem.String;
					default:
						// Any other type code ends inference with NotSupportedException carrying
						// the type name. That includes Decimal, Object and DBNull, which a
						// null-valued or decimal literal would need.
						throw new NotSupportedException(primitiveType.Name);
				}
			}

			/// <summary>
			/// Read from the provider on every access rather than stored, so the visitor always
			/// uses whatever TypeSystem the provider currently exposes.
			/// </summary>
			private TypeSystem TypeSystem
			{
				get { return _typeSystemProvider.TypeSystem; }
			}
		}
	}
}
