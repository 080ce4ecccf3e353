using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class PreserveValueTypeSemantics : ErrorLoggingDepthFirstAstTransform
    {
        private const string CopyMethodName = "Copy";
        private const string AssignMethodName = "Assign";
        private const string OtherStructName = "otherStruct";
        /// <summary>
        /// Parameter name shared by the generated Assign and Equals methods; the bodies built below
        /// refer to this same identifier.
        /// </summary>
        private const string AssignmentMethodParameterName = "other";
        /// <summary>
        /// Name given to the generated Equals override, whereas EqualsMethodName is the name
        /// searched for among the Cecil type's own methods.
        /// </summary>
        private const string EqualsMethodMangledName = "Object_Equals_Object";
        private const string EqualsMethodName = "Equals";
        
        /// <summary>
        /// Non-null only while VisitMethodDeclaration is visiting a method's children, and reset in
        /// its finally block; return statements reached outside a method declaration see null and
        /// are skipped.
        /// </summary>
        private TypeReference _currentMethodReturnType;

        private readonly TypeInference _typeInference;
        private readonly IDefaultValueProvider _defaultValueProvider;
        private readonly ParameterModificationAnalysis _modificationAnalysis;
        private readonly ValueTypeCopyRequirements _valueTypeCopyRequirements;

        public PreserveValueTypeSemantics(TypeInference typeInference, ParameterModificationAnalysis modificationAnalysis, IDefaultValueProvider defaultValueProvider, ValueTypeCopyRequirements valueTypeCopyRequirements)
        {
            _typeInference = typeInference;
            _modificationAnalysis = modificationAnalysis;
            _defaultValueProvider = defaultValueProvider;
            _valueTypeCopyRequirements = valueTypeCopyRequirements;
        }

        /// <summary>
        /// Children are visited before members are added, so the generated Assign, Copy and Equals
        /// members are not themselves visited by this pass.
        /// </summary>
        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            base.VisitTypeDeclaration(typeDeclaration, data);
            
            var cecilType = typeDeclaration.Definition();
            if (!cecilType.IsValueType || cecilType.IsEnum)
                return null;
            
            IntroduceAssignmentMethod(typeDeclaration);
            IntroduceCopyMethod(typeDeclaration);
            IntroduceEqualsMethodIfNeeded(typeDeclaration);
            return null;
        }

        public override object VisitCastExpression(CastExpression castExpression, object data)
        {
            base.VisitCastExpression(castExpression, data);

            TypeReference toType = castExpression.Type.OptionalTypeReference();
            if (toType == null)
                return null;

            // The requirement depends on both the target type and the source expression; None
            // leaves the cast untouched.
            var copyRequirement = _valueTypeCopyRequirements.DoesTypeTransitionRequireCopy(toType, castExpression.Expression);
            if (copyRequirement != CopyRequirement.None)
            {
                TypeDefinition typeDefinition = toType.Resolve();
                if (typeDefinition == null)
                    return null;

                // When the target type counts as a box, the copy wraps the inner operand instead
                // of the cast, so the value is copied before it is boxed; otherwise the whole cast
                // result is copied.
                Expression castOrUnboxExpression = typeDefinition.IsBox() ? castExpression.Expression : castExpression;
                ReplaceExpressionWithCopyIfNeeded(castOrUnboxExpression, copyRequirement);
            }

            return null;
        }

        public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
        {
            base.VisitInvocationExpression(invocationExpression, data);
            
            // Calls without a MethodReference annotation have no parameter analysis available and
            // are left unchanged.
            MethodReference methodReference = invocationExpression.Annotation<MethodReference>();
            if (methodReference == null)
                return null;
            
            PreserveSemanticsForInvocationAndSetter(invocationExpression.Arguments, methodReference);
            return null;
        }

        public override object VisitAssignmentExpression(AssignmentExpression assignment, object data)
        {
            base.VisitAssignmentExpression(assignment, data);

            // Property and indexer setters are recognised by a MethodReference annotation on the
            // left-hand side.
            if (IsPropertySetter(assignment))
            {
                // A setter is handled like a call whose arguments are the index arguments, if any,
                // followed by the right-hand side, and no Assign is generated for it.
                var indexer = assignment.Left as IndexerExpression;
                var indexArguments = indexer != null ? indexer.Arguments : Enumerable.Empty<Expression>();
                PreserveSemanticsForInvocationAndSetter(indexArguments.Concat(new[] {assignment.Right}), assignment.Left.Annotation<MethodReference>());
                return null;
            }

            // Only struct-typed right-hand sides are rewritten; a right-hand side whose type
            // cannot be inferred counts as not a struct.
            if (!IsStruct(assignment.Right))
                return null;
            
            TypeReference typeOfLeft = TypeOf(assignment.Left);
            if (typeOfLeft == null)
                return null;

            // A box-typed target keeps a plain assignment but receives a long-term copy; any other
            // target turns, for example, "a = b" into "a.Assign(b)", which copies fields into the
            // existing instance of a.
            if (typeOfLeft.Resolve().IsBox())
                ReplaceExpressionWithCopyIfNeeded(assignment.Right, CopyRequirement.LongTerm);
            else
                assignment.ReplaceWith(Assign(assignment.Left.Detach(), assignment.Right.Detach()));

            return null;
        }

        public override object VisitVariableInitializer(VariableInitializer variable, object data)
        {
            base.VisitVariableInitializer(variable, data);

            Expression initializer = variable.Initializer;
            // No initializer means the variable or field gets the provider's default value for its
            // declared type instead of any copy handling.
            if (variable.Initializer.IsNull)
            {
                IntroduceDefaultValue(variable);
                return null;
            }

            // The declared type comes from the enclosing variable declaration or field
            // declaration.
            TypeReference variableType = VariableTypeFor(variable);
            if (variableType == null)
                return null;
            
            IntroduceCopyForTypeTransitionIfNeeded(variableType, initializer);
            return null;
        }

        public override object VisitReturnStatement(ReturnStatement returnStatement, object data)
        {
            base.VisitReturnStatement(returnStatement, data);
            if (returnStatement.Expression.IsNull)
                return null;
            
            TypeReference methodReturnType = CurrentMethodReturnType();
            if (methodReturnType == null)
                return null;
            
            // The returned expression is compared against the method's declared return type, so a
            // struct returned from a local can be copied before it leaves the method.
            IntroduceCopyForTypeTransitionIfNeeded(methodReturnType, returnStatement.Expression);
            return null;
        }

        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            // The try/finally clears the stored return type even if visiting the body throws, so
            // it never carries over to the next method.
            try
            {
                _currentMethodReturnType = methodDeclaration.ReturnType.OptionalTypeReference();
                return base.VisitMethodDeclaration(methodDeclaration, data);
            }
            finally
            {
                _currentMethodReturnType = null;
            }
        }

        /// <summary>
        /// Children are not visited; the node is replaced outright by whatever the provider gives
        /// for the type.
        /// </summary>
        public override object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
        {
            defaultValueExpression.ReplaceWith(DefaultValueFor(defaultValueExpression.Type.OptionalTypeReference()));
            return null;
        }
        
        private static void IntroduceAssignmentMethod(TypeDeclaration typeDeclaration)
        {
            typeDeclaration.Members.Add(AssignmentMethodFor(typeDeclaration));
        }

        /// <summary>
        /// Public and static so it can be used on a type declaration without an instance of this
        /// transform.
        /// </summary>
        public static void IntroduceEqualsMethodIfNeeded(TypeDeclaration typeDeclaration)
        {
            if (!OverridesEqualsMethod(typeDeclaration))
                typeDeclaration.Members.Add(EqualsMethodFor(typeDeclaration));
        }

        private static void IntroduceCopyMethod(TypeDeclaration typeDeclaration)
        {
            typeDeclaration.Members.Add(CopyMethodFor(typeDeclaration));
        }

        private void IntroduceDefaultValue(VariableInitializer variable)
        {
            // Null means the type could not be found; a null node (IsNull) from the provider means
            // no initializer should be set.
            Expression defaultValue = DefaultValueFor(variable);
            if (defaultValue == null)
                return;
            
            if (!defaultValue.IsNull)
                variable.Initializer = defaultValue;
        }

        private void IntroduceCopyForTypeTransitionIfNeeded(TypeReference toType, Expression fromExpression)
        {
            var copyRequirement = _valueTypeCopyRequirements.DoesTypeTransitionRequireCopy(toType, fromExpression);
            ReplaceExpressionWithCopyIfNeeded(fromExpression, copyRequirement);
        }
        
        private void PreserveSemanticsForInvocationAndSetter(
            IEnumerable<Expression> invocationArguments, 
            MethodReference methodReference)
        {
            // Zip pairs arguments with parameter results by position and stops at the shorter
            // sequence, so surplus arguments or surplus results are ignored.
            var argumentAnalysis = _modificationAnalysis.AnalyzeParametersOf(methodReference.CheckedResolve());
            
            foreach (var item in invocationArguments.Zip(argumentAnalysis, (argument, analysisResult) => new {argument, analysisResult}))
                PreserveSemanticsForArgument(item.argument, item.analysisResult);
        }

        private void PreserveSemanticsForArgument(Expression expression, ParameterModificationAnalysis.Result result)
        {
            // The decision combines the argument expression with what the analysis found for the
            // matching parameter.
            var copyRequirement = _valueTypeCopyRequirements.DoesInvocationArgumentRequireCopy(expression, result);
            ReplaceExpressionWithCopyIfNeeded(expression, copyRequirement);
        }

        private void ReplaceExpressionWithCopyIfNeeded(Expression expression, CopyRequirement copyRequirement)
        {
            if (copyRequirement == CopyRequirement.None)
                return;
            
            // The clone becomes the receiver of the copy call because the original node is still
            // attached to the tree when the new call is built.
            expression.ReplaceWith(CopyOf(expression.Clone(), CopyMethodNameFor(expression, copyRequirement)));
        }

        private string CopyMethodNameFor(Expression expression, CopyRequirement copyRequirement)
        {
            // Only a temporary copy of a poolable struct uses CopyFromPool; long-term copies and
            // non-poolable types always use Copy.
            if (copyRequirement == CopyRequirement.Temporary && ValueTypePoolBuilder.IsPoolableStruct(TypeOf(expression)))
                return "CopyFromPool";
            
            return CopyMethodName;
        }

        private Expression DefaultValueFor(AstNode variable)
        {
            // Resolves the declared AST type for a return of an object creation, a local variable
            // or a field; any other node yields null.
            AstType astType = AstTypeOf(variable);
            if (astType == null)
                return null;

            Mono.Cecil.TypeReference type = astType.OptionalTypeReference();
            if (type == null)
                return null;

            return DefaultValueFor(type);
        }

        private TypeReference CurrentMethodReturnType()
        {
            return _currentMethodReturnType;
        }

        private bool IsStruct(Expression expression)
        {
            TypeReference type = TypeOf(expression);

            return type != null && type.IsStruct();
        }

        private static bool IsPropertySetter(AssignmentExpression assignment)
        {
            return assignment.Left.HasAnnotation<MethodReference>();
        }

        private static TypeReference VariableTypeFor(VariableInitializer variable)
        {
            // Any parent other than a variable declaration is cast to FieldDeclaration, so an
            // initializer under some other parent throws InvalidCastException.
            VariableDeclarationStatement variableDeclarationStatement = variable.Parent as VariableDeclarationStatement;
            if (variableDeclarationStatement != null)
                return variableDeclarationStatement.Type.OptionalTypeReference();
            
            return ((FieldDeclaration) variable.Parent).ReturnType.OptionalTypeReference();
        }

        private static AstType AstTypeOf(AstNode variable)
        {
            // A return statement whose expression is not an object creation falls through to the
            // checks on its parent.
            ReturnStatement returnStatement = variable as ReturnStatement;
            if (returnStatement != null)
            {
                ObjectCreateExpression objectCreateExpression = returnStatement.Expression as ObjectCreateExpression;
                if (objectCreateExpression != null)
                    return objectCreateExpression.Type;
            }

            VariableDeclarationStatement variableDeclarationStatement = variable.Parent as VariableDeclarationStatement;
            if (variableDeclarationStatement != null)
                return variableDeclarationStatement.Type;

            FieldDeclaration field = variable.Parent as FieldDeclaration;
            if (field != null)
            {
                return field.ReturnType;
            }
            
            return null;
        }

        private Expression DefaultValueFor(TypeReference type)
        {
            return _defaultValueProvider.DefaultValueFor(type);
        }

        private static EntityDeclaration CopyMethodFor(TypeDeclaration typeDeclaration)
        {
            // Generated Copy takes no parameters and returns a new instance of the declaring type.
            var result = new MethodDeclaration
            {
                Name = CopyMethodName,
                Body = CopyMethodBodyFor(typeDeclaration),
                ReturnType = typeDeclaration.Reference(),
                Modifiers = Modifiers.Public,
            };
            return result.InCil2AsNamespace();
        }

        private static BlockStatement CopyMethodBodyFor(TypeDeclaration typeDeclaration)
        {
            var blockStatement = new BlockStatement();
            // The body is "return new T().Assign(this);" and relies on Assign returning the fresh
            // instance it filled from this.
            blockStatement.Add(new ReturnStatement(Assign(NewInstanceOf(typeDeclaration), new ThisReferenceExpression())));
            return blockStatement;
        }

        public static Expression NewInstanceOf(TypeDeclaration typeDeclaration)
        {
            AstType instanceTypeReference = InstanceTypeFor(typeDeclaration);
            // Generic instances get an extra typeof argument built from a clone of the type node,
            // because a single AST node cannot appear in two places.
            return !instanceTypeReference.IsGenericInstance()
                ? new ObjectCreateExpression(instanceTypeReference)
                : new ObjectCreateExpression(instanceTypeReference, new TypeOfExpression(instanceTypeReference.Clone()));
        }
        
        private static AstType InstanceTypeFor(TypeDeclaration typeDeclaration)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(InstanceTypeFor(typeDeclaration.Definition()));
        }
        
        private static TypeReference InstanceTypeFor(TypeDefinition typeDef)
        {
            // A generic definition is instantiated with its own type parameters, so Pair<T1,T2>
            // becomes the instance Pair<T1,T2> rather than the open definition.
            return typeDef.HasGenericParameters
                ? typeDef.InstantiateGenericType(typeDef.GenericParameters)
                : typeDef;
        }
        
        public static Expression Assign(Expression expression, Expression value)
        {
            // Builds "expression.Assign(value)" in the cil2as namespace; the annotation marks it
            // as an introduced method that returns this without copying.
            return expression
                    .Member(AssignMethodName).InCil2AsNamespace()
                    .Invoke(value)
                    .WithAnnotation(new IntroducedMethodReturningNonCopiedThis());
        }

        private InvocationExpression CopyOf(Expression expression, string copyMethodName)
        {
            TypeReference sourceType = TypeOf(expression);
            // The source expression's inferred type is attached to the new call, since Copy
            // returns the same type it is called on.
            return expression.Member(copyMethodName).InCil2AsNamespace().Invoke()
                .WithTypeInformation(sourceType);
        }

        private static bool OverridesEqualsMethod(TypeDeclaration typeDeclaration)
        {
            TypeDefinition typeDef = typeDeclaration.Definition();
            // Only methods declared directly on this type are checked; any method named Equals
            // that returns bool and takes one System.Object parameter counts.
            return typeDef.Methods.Any(IsEqualsMethod);
        }

        private static bool IsEqualsMethod(MethodDefinition methodDefinition)
        {
            if (methodDefinition.Name != EqualsMethodName)
                return false;
            
            if (!ReturnsBoolean(methodDefinition))
                return false;
            
            return HasOneSystemObjectParameter(methodDefinition);
        }

        private static bool ReturnsBoolean(IMethodSignature methodSignature)
        {
            return Corlib.IsSystemBoolean(methodSignature.ReturnType);
        }

        private static bool HasOneSystemObjectParameter(IMethodSignature methodSignature)
        {
            if (methodSignature.Parameters.Count != 1)
                return false;
            
            return Corlib.IsSystemObject(methodSignature.Parameters.First().ParameterType);
        }

        private static MethodDeclaration EqualsMethodFor(TypeDeclaration typeDeclaration)
        {
            var result = new MethodDeclaration
            {
                Name = EqualsMethodMangledName,
                Body = EqualsMethodBodyFor(typeDeclaration),
                Parameters =
                {
                    new ParameterDeclaration(ActionScriptAstNodeBuilder.SystemObject(), AssignmentMethodParameterName),
                },
                ReturnType = ActionScriptAstNodeBuilder.SystemBoolean(),
                Modifiers = Modifiers.Public | Modifiers.Override,
            };
            return result;
        }

        private static BlockStatement EqualsMethodBodyFor(TypeDeclaration typeDeclaration)
        {
            var typeDef = typeDeclaration.Definition();
            // The body first returns false when other is not of this type, then casts other into
            // otherStruct.
            var ret = new BlockStatement
            {
                new IfElseStatement(
                    OtherIdentifier().IsType(AstTypeFor(typeDef)).Equal(False()),
                    False().Return())
            };
            ret.Add(OtherStructName.Declare(typeDeclaration.Reference().MandatoryTypeReference(), OtherIdentifier().CastAs(typeDeclaration.Reference())));
            // For a struct with fields x and y, this adds "if
            // (ObjectOperations.Object_Equals_Object(x, otherStruct.x) != true) return false;" and
            // the same for y, then "return true".
            foreach (var instanceField in typeDef.Fields.Where(IsRequiredForEqualityComparison))
                ret.Add(new IfElseStatement(EqualityOperationFor(instanceField.Name).NotEqual(True()), False().Return()));

            ret.AddReturnStatement(True());
            return ret;
        }

        private static bool IsRequiredForEqualityComparison(FieldDefinition fieldDefinition)
        {
            // Static fields never take part; instance fields also need CanGetFieldInfoOf to accept
            // them.
            return IntroduceReflectionType.CanGetFieldInfoOf(fieldDefinition) && !fieldDefinition.IsStatic;
        }

        private static InvocationExpression EqualityOperationFor(string fieldName)
        {
            return ActionScriptAstNodeBuilder.ObjectOperations().Member(EqualsMethodMangledName)
                .Invoke(fieldName.ToIdentifier(), OtherStructIdentifier().Member(fieldName));
        }

        private static MethodDeclaration AssignmentMethodFor(TypeDeclaration typeDeclaration)
        {
            // Assign takes an argument of the declaring type and returns that same type, so calls
            // can be chained or used as values.
            var result = new MethodDeclaration
            {
                Name = AssignMethodName,
                Body = AssignmentMethodBodyFor(typeDeclaration),
                Parameters = {new ParameterDeclaration(typeDeclaration.Reference(), AssignmentMethodParameterName)},
                ReturnType = typeDeclaration.Reference(),
                Modifiers = Modifiers.Public,
            };
            return result.InCil2AsNamespace();
        }

        private static BlockStatement AssignmentMethodBodyFor(TypeDeclaration typeDeclaration)
        {
            var blockStatement = new BlockStatement();
            // One statement per field from MutableInstanceFields, followed by "return this".
            blockStatement.AddRange(typeDeclaration.MutableInstanceFields().Select(f => AssignmentFor(f).ToStatement()));
            blockStatement.AddReturnStatement(new ThisReferenceExpression());
            return blockStatement;
        }

        private static Expression AssignmentFor(FieldDeclaration field)
        {
            MemberReferenceExpression target = AssignmentMethodParameterName.ToIdentifier().Member(field.FieldName());
            Mono.Cecil.TypeReference type = field.ReturnType.OptionalTypeReference();

            // Struct-typed fields are copied by a nested Assign into the existing field value, for
            // example "a.Assign(other.a)"; all other fields, or fields whose type cannot be found,
            // use plain assignment "n = other.n".
            return type != null && type.IsStruct()
                ? Assign(field.Reference(), target)
                : field.Assign(target);
        }

        private static Expression True()
        {
            return true.ToExpression();
        }
        
        private static Expression False()
        {
            return false.ToExpression();
        }
        
        private static AstType AstTypeFor(TypeDefinition typeDefinition)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(typeDefinition);
        }

        private static IdentifierExpression OtherIdentifier()
        {
            return AssignmentMethodParameterName.ToIdentifier();
        }

        private static IdentifierExpression OtherStructIdentifier()
        {
            return OtherStructName.ToIdentifier();
        }

        private TypeReference TypeOf(Expression expression)
        {
            // May return null when inference fails; the callers in this class check for that
            // before they use the type.
            return _typeInference.TypeOf(expression);
        }
    }
}
