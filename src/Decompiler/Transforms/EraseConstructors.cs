/*
 * Rewrites instance constructors in the syntax tree as ordinary protected methods that return
 * this, and rewrites `new T(args)` as `new T().Constructor(args)`. Two kinds of constructor are
 * left alone: ones resolved as not renamed, and ones declared on System.Object. Each type visit
 * first adds a synthetic default-constructor method when needed, then walks its members. The walk
 * converts constructor declarations and creation expressions bottom-up. A converted body gets its
 * chained constructor call inserted as an explicit call on this. A nested walker then makes
 * returns yield this.
 */
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using cil2as.Decompiler.Core;

namespace cil2as.Decompiler.Transforms
{
	class EraseConstructors : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitTypeDeclaration (TypeDeclaration typeDeclaration, object data)
		{
			var type = typeDeclaration.Definition();

			// Interfaces and enums return before the base walk, so nothing inside them is visited
			// or rewritten.
			if (type.IsInterface || type.IsEnum())
				return null;
			
			// The synthetic member is already a MethodDeclaration, so the base walk below never
			// reaches it through VisitConstructorDeclaration.
			if (NeedsDefaultConstructor(typeDeclaration))
				AddDefaultConstructorTo(typeDeclaration);
			
			base.VisitTypeDeclaration(typeDeclaration, data);
			return null;
		}

		public override object VisitConstructorDeclaration (ConstructorDeclaration ctorDeclaration, object data)
		{
			// Children are visited first, so creation expressions in the body and initializer
			// arguments are already rewritten before the body is detached and moved.
			base.VisitConstructorDeclaration(ctorDeclaration, data);
			
			var method = ctorDeclaration.Annotation<MethodDefinition>();
			if (method == null)
				return null;
			
			// Static constructors keep their constructor form.
			if (method.IsStatic)
				return null;
			
			// A not-renamed constructor stays a constructor; only its base(...) initializer is
			// turned into a call at the top of its body.
			if (AttributePredicates.IsNotRenamed(method))
			{
				MoveInitializerToConstructorBody(ctorDeclaration);
				return null;
			}
			
			var methodDeclaration = MethodDeclarationFrom(ctorDeclaration, method);
			ctorDeclaration.ReplaceWith(methodDeclaration);
			return null;
		}

		public override object VisitObjectCreateExpression (ObjectCreateExpression objectCreateExpression, object data)
		{
			base.VisitObjectCreateExpression(objectCreateExpression, data);
			
			var ctor = objectCreateExpression.Annotation<MethodReference>();
			// A missing annotation, a System.Object constructor or a not-renamed constructor keeps
			// the plain `new` form.
			if (IsNotRenamedConstructor(ctor))
				return null;
			
			// Example: `new Foo(a, b)` becomes `new Foo().Constructor(a, b)`. For a generic
			// instance such as Foo<int>, the creation also gets a cloned type argument: `new
			// Foo<int>(typeof(Foo<int>)).Constructor(a, b)`.
			var invocation = ObjectCreateExpressionFor(objectCreateExpression.Type.Detach())
				.Invoke("Constructor", objectCreateExpression.Arguments.DetachAll())
				.WithAnnotation(ctor)
				.WithAnnotation(new IntroducedMethodReturningNonCopiedThis())
				.WithTypeInformation(ctor.DeclaringType);
			// The invocation target is the `.Constructor` member reference, which is what gets
			// annotated.
			AnnotateWithOriginalMethod(invocation.Target);
			objectCreateExpression.ReplaceWith(invocation);
			return null;
		}

		static ObjectCreateExpression ObjectCreateExpressionFor(AstType type)
		{
			var objectCreateExpression = new ObjectCreateExpression(type);
			if (type.IsGenericInstance())
				objectCreateExpression.Arguments.Add(new TypeOfExpression(type.Clone()));
			
			return objectCreateExpression;
		}
		
		static bool IsNotRenamedConstructor(MethodReference method)
		{
			return method == null || Corlib.IsSystemObject(method.DeclaringType) ||
				AttributePredicates.IsNotRenamed(method.CheckedResolve());
		}

		static void MoveInitializerToConstructorBody(ConstructorDeclaration ctorDeclaration)
		{
			if (ctorDeclaration.Initializer.IsNull)
				return;
			
			// Only base(...) can be moved into the body; a this(...) chain on a not-renamed
			// constructor throws.
			if (ctorDeclaration.Initializer.ConstructorInitializerType != ConstructorInitializerType.Base)
				throw Errors.InvalidNode(ctorDeclaration.Initializer, "[NotRenamed] constructors cannot call other constructors.");
			
			ctorDeclaration.Body.InsertFirst(new BaseReferenceExpression().Invoke(ctorDeclaration.Initializer.Arguments.DetachAll()));
		}

		static bool NeedsDefaultConstructor(TypeDeclaration typeDeclaration)
		{
			var type = typeDeclaration.Definition();
			
			// A type gets a synthetic default constructor only when it meets four conditions. It
			// is a non-static reference type, lacks the not-renamed attribute, and has no
			// non-static constructor declaration annotated with a MethodDefinition.
			return !type.IsStaticClass()
				&& !type.IsValueType
				&& !AttributePredicates.HasNotRenamedAttribute(type)
				&& !typeDeclaration.ConstructorDeclarations()
					.Where(ctor => !ctor.IsStatic())
					.Any(ctor => ctor.HasAnnotation<MethodDefinition>());
		}

		static void AddDefaultConstructorTo(TypeDeclaration typeDeclaration)
		{
			// The synthetic method takes its name and annotation from the type's default
			// constructor definition. It starts with an empty body, so it receives only the
			// implicit base call.
			var constructor = typeDeclaration.Definition().MandatoryDefaultConstructor();
			var ctorDeclaration = new ConstructorDeclaration {
				Body = new BlockStatement()
			};
			
			typeDeclaration.Members.Add(MethodDeclarationFrom(ctorDeclaration, constructor));
		}
		
		static MethodDeclaration MethodDeclarationFrom(ConstructorDeclaration ctorDeclaration, MethodDefinition method)
		{
			// The method returns the declaring type so that `new T().Constructor(...)` evaluates
			// to the created object.
			var methodDeclaration = new MethodDeclaration
			{
				Name = method.Name,
				ReturnType = ActionScriptAstNodeBuilder.AstTypeFor(method.DeclaringType),
				Body = ctorDeclaration.Body.Detach(),
				Modifiers = Modifiers.Protected,
			}.WithAnnotation(method);
			
			// Parameters are moved rather than copied, which leaves the old declaration empty
			// before it is replaced.
			ctorDeclaration.Parameters.MoveTo(methodDeclaration.Parameters);
			AnnotateWithOriginalMethod(methodDeclaration);
			
			var initializer = ctorDeclaration.Initializer;
			// An explicit base(...) or this(...) initializer becomes the first statement. Without
			// one, the implicit base default-constructor call is made explicit.
			if (!initializer.IsNull)
				InsertInitializerIn(initializer, methodDeclaration.Body);
			else
				InsertDefaultBaseConstructorInvocationIn(methodDeclaration.Body, method);
			
			methodDeclaration.AcceptVisitor(new PatchConstructorBody(), null);
			
			// Together with PatchConstructorBody, this makes both an early return and falling off
			// the end yield this.
			methodDeclaration.Body.AddReturnStatement(new ThisReferenceExpression());
			
			return methodDeclaration;
		}

		static void InsertInitializerIn(ConstructorInitializer initializer, BlockStatement body)
		{
			var ctor = initializer.Annotation<MethodReference>();
			
			// Calls to System.Object or internal-call constructors are omitted, and their
			// initializer arguments are not inserted anywhere.
			if (IsRequiredConstructorCall(ctor.CheckedResolve()))
				body.InsertFirst(InvocationOf(ctor, initializer.Arguments.DetachAll()));
		}

		static void InsertDefaultBaseConstructorInvocationIn(BlockStatement block, MethodDefinition thisCtor)
		{
			// Value types get no implicit base call.
			if (thisCtor.DeclaringType.IsValueType) return;
			var baseCtor = thisCtor.DeclaringType.BaseType.MandatoryDefaultConstructor();
			if (IsRequiredConstructorCall(baseCtor))
				block.InsertFirst(InvocationOf(baseCtor, new Expression[0]));
		}

		static bool IsRequiredConstructorCall(MethodDefinition ctor)
		{
			// The System.Object constructor never needs an explicit call.
			if (Corlib.IsSystemObject(ctor.DeclaringType))
				return false;
			return !ctor.IsInternalCall;
		}

		static Expression InvocationOf(MethodReference ctor, System.Collections.Generic.IEnumerable<Expression> arguments)
		{
			// The chained call is named after the target's declaring type. For example, a call to
			// base class Bar's constructor becomes `this.Bar(args)`.
			var invocation = new ThisReferenceExpression()
				.Invoke(ctor.DeclaringType.Name, arguments)
				.WithAnnotation(ctor);
			AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod(invocation.Target);
			return invocation;
		}

		static void AnnotateWithOriginalMethod(AstNode methodRef)
		{
			AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod(methodRef);
		}
		
		class PatchConstructorBody : DepthFirstAstTransform
		{
			public override object VisitReturnStatement (ReturnStatement returnStatement, object data)
			{
				// Constructor returns carry no value, so a return with an expression is treated as
				// unexpected and throws.
				if (!returnStatement.Expression.IsNull)
					throw Errors.Unexpected(returnStatement, null);
				
				returnStatement.Expression = new ThisReferenceExpression();
				return null;
			}
			
			public override object VisitAssignmentExpression (AssignmentExpression assignmentExpression, object data)
			{
				base.VisitAssignmentExpression(assignmentExpression, data);
				
				// patch expressions like `this = new FooClass().Method(...)`
				ThisReferenceExpression thisRef;
				InvocationExpression invocation;
				MemberReferenceExpression member;
				ObjectCreateExpression ctorCall;

				// The rewrite applies only when all four casts succeed; any other assignment is
				// left unchanged.
				if (
					null ==	(thisRef		= assignmentExpression.Left as ThisReferenceExpression) ||
					null ==	(invocation		= assignmentExpression.Right as InvocationExpression) ||
					null ==	(member			= invocation.Target as MemberReferenceExpression) ||
					null ==	(ctorCall		= member.Target as ObjectCreateExpression))
					return null;
				
				// Example: `this = new Foo().Constructor(x)` becomes `this.Constructor(x)`. First
				// the creation is replaced by the detached this, then the whole assignment is
				// replaced by the call.
				ctorCall.ReplaceWith(thisRef.Detach());
				assignmentExpression.ReplaceWith(invocation);
				return null;
			}
			
			public override object VisitAnonymousMethodExpression (AnonymousMethodExpression anonymousMethodExpression, object data)
			{
				// don't go into lamba expressions
				return null;
			}
		}
	}
}
