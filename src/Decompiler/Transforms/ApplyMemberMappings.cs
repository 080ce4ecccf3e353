using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;
using ActionScriptExpression = ICSharpCode.NRefactory.CSharp.Expression;
using ActionScriptNetBinaryOperatorExpression = ICSharpCode.NRefactory.CSharp.BinaryOperatorExpression;

namespace cil2as.Decompiler.Transforms
{
    /// <summary>
    /// Depth-first transform whose three visit overrides each replace or edit the visited node when
    /// its annotated Cecil member matches a table entry; nodes that match nothing are left
    /// unchanged.
    /// </summary>
    internal class ApplyMemberMappings : ErrorLoggingDepthFirstAstTransform
    {
        /// <summary>
        /// Supplies the ActionScript int type that RewriteCompareExchange needs for its temporary
        /// variable and its cast; it is the only per-instance dependency, which is why
        /// RewriteCompareExchange is an instance method.
        /// </summary>
        private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
        /// <summary>
        /// Built once in the constructor from InvocationRewrites; VisitInvocationExpression tries
        /// it before the String/Char fallback.
        /// </summary>
        private readonly InvocationRewriter _invocationRewriter;
        /// <summary>
        /// Built from ObjectCreationRewrites; it handles only the two String constructors listed
        /// there.
        /// </summary>
        private readonly Rewriter<ObjectCreateExpression> _objectCreationRewriter;

        /// <summary>
        /// Marker annotation with no members: only its presence on a node carries meaning.
        /// RewriteAsNotRenamedCil2asExtension attaches it to the calls it builds.
        /// </summary>
        public class NotRenamed
        {
        }

        /// <summary>
        /// Member-access rewrites keyed by Cecil full name: return type, declaring type, "::",
        /// member name, then a parameter list for properties. Every key matches a different full
        /// name, so at most one entry applies to any member. For example, String.Empty becomes the
        /// literal "" and IntPtr.Zero becomes the literal 0.
        /// </summary>
        private readonly Dictionary<Predicate<MemberReference>, Action<MemberReferenceExpression>>
            _memberReferenceRewrites =
                new Dictionary<Predicate<MemberReference>, Action<MemberReferenceExpression>>
                    {
                        {
                            FullNameMatcher("System.Int32 System.Array::Length()"),
                            m => RemoveOriginalMethodAnnotationFrom(m)
                            },
                        {
                            FullNameMatcher("System.String System.String::Empty"),
                            memberRef => RewriteAsPrimitiveExpression(memberRef, "")
                            },
                        {
                            FullNameMatcher("System.Int32 System.String::Length()"),
                            RewriteAsCamelCase
                            },
                        {
                            FullNameMatcher("System.IntPtr System.IntPtr::Zero"),
                            memberRef => RewriteAsPrimitiveExpression(memberRef, 0)
                            },
                        {
                            FullNameMatcher("System.String System.Boolean::TrueString"),
                            memberRef => RewriteAsPrimitiveExpression(memberRef, "True")
                            },
                        {
                            FullNameMatcher("System.String System.Boolean::FalseString"),
                            memberRef => RewriteAsPrimitiveExpression(memberRef, "False")
                            },
                    };

        /// <summary>
        /// Only the primitive type builder comes from outside; both rewrite tables are built here,
        /// once per transform instance.
        /// </summary>
        public ApplyMemberMappings(PrimitiveTypeBuilder primitiveTypeBuilder)
        {
            _primitiveTypeBuilder = primitiveTypeBuilder;
            _invocationRewriter = new InvocationRewriter(InvocationRewrites());
            _objectCreationRewriter = new Rewriter<ObjectCreateExpression>(ObjectCreationRewrites());
        }

        /// <summary>
        /// Builds the invocation table. Keys are predicates over the resolved MethodDefinition;
        /// FullNameMatcher's Predicate&lt;MemberReference&gt; is accepted here because Predicate is
        /// contravariant in its parameter.
        /// </summary>
        private Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>
            > InvocationRewrites()
        {
            var dict = new Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>>();

            // o.GetType() becomes a ForObject call on the system Type node, with o passed as its
            // argument.
            dict.Add(FullNameMatcher("System.Type System.Object::GetType()"), RewriteAsSystemTypeForObject);

            // Matches BeginInvoke and EndInvoke on any delegate type by name alone, whatever the
            // signature.
            dict.Add(DelegateMethod("BeginInvoke"), RewriteDelegateMethod);
            dict.Add(DelegateMethod("EndInvoke"), RewriteDelegateMethod);

            // Delegate.Combine, DynamicInvoke and Remove go to the cil2as namespace's
            // DelegateOperations class. An instance call such as DynamicInvoke gets its receiver
            // passed as the first argument.
            dict.Add(FullNameMatcher("System.Delegate System.Delegate::Combine(System.Delegate,System.Delegate)"),
                     RewriteAsCil2asExtension);
            dict.Add(
                FullNameMatcher(
                    "System.Object System.Delegate::DynamicInvoke(System.Object[])"),
                RewriteAsCil2asExtension);
            dict.Add(
                FullNameMatcher(
                    "System.Delegate System.Delegate::Remove(System.Delegate,System.Delegate)"),
                RewriteAsCil2asExtension);

            // Only the Int32 overload of CompareExchange is matched; it is expanded inline into a
            // function expression by RewriteCompareExchange.
            dict.Add(
                FullNameMatcher(
                    "System.Int32 System.Threading.Interlocked::CompareExchange(System.Int32&,System.Int32,System.Int32)"),
                RewriteCompareExchange);

            // Single.Parse(s) becomes a direct call of the expression in front of ".Parse", with s
            // as the argument.
            dict.Add(
                FullNameMatcher("System.Single System.Single::Parse(System.String)"),
                RewriteAsTargetObjectInvocation);

            // The method is renamed on the existing member access, so the receiver stays:
            // s.ToUpper() becomes s.toUpperCase().
            dict.Add(FullNameMatcher("System.String System.String::ToUpper()"),
                     i => RewriteInvocationTargetMember(i, "toUpperCase"));
            dict.Add(FullNameMatcher("System.String System.String::ToLower()"),
                     i => RewriteInvocationTargetMember(i, "toLowerCase"));
            // String equality and inequality operators are static, so both operands come from the
            // two arguments: op_Equality(a, b) becomes a == b.
            dict.Add(
                FullNameMatcher(
                    "System.Boolean System.String::op_Equality(System.String,System.String)"),
                RewriteAsEqualityOperator);
            dict.Add(
                FullNameMatcher(
                    "System.Boolean System.String::op_Inequality(System.String,System.String)"),
                RewriteAsInequalityOperator);
            dict.Add(
                FullNameMatcher(
                    "System.Boolean System.IntPtr::op_Equality(System.IntPtr,System.IntPtr)"),
                RewriteAsEqualityOperator);
            // IntPtr-to-Int32 conversion becomes a plain cast of the argument to the method's
            // return type.
            dict.Add(
                FullNameMatcher(
                    "System.Int32 System.IntPtr::op_Explicit(System.IntPtr)"),
                RewriteExplicitOperatorToCast);

            // Boo callable invocation: the object array passed to Call is unpacked into direct
            // call arguments.
            dict.Add(
                FullNameMatcher("System.Object Boo.Lang.ICallable::Call(System.Object[])"),
                RewriteAsCallableInvocation);

            // The three Boo string concatenation overloads all become a + b, with the
            // character-code fix-up done in RewriteAsAddOperator.
            dict.Add(
                FullNameMatcher(
                    "System.String Boo.Lang.Runtime.RuntimeServices::op_Addition(System.String,System.String)"),
                RewriteAsAddOperator);
            dict.Add(
                FullNameMatcher(
                    "System.String Boo.Lang.Runtime.RuntimeServices::op_Addition(System.String,System.Object)"),
                RewriteAsAddOperator);
            dict.Add(
                FullNameMatcher(
                    "System.String Boo.Lang.Runtime.RuntimeServices::op_Addition(System.Object,System.String)"),
                RewriteAsAddOperator);
            // The operator is chosen at rewrite time from the string literal in the first
            // argument.
            dict.Add(
                FullNameMatcher(
                    "System.Object Boo.Lang.Runtime.RuntimeServices::InvokeBinaryOperator(System.String,System.Object,System.Object)"),
                RewriteRuntimeServicesInvokeBinaryOperator);
            // UnboxMatcher is a method predicate rather than a full name, so it covers every
            // RuntimeServices Unbox method with a builtin-mapped return type.
            dict.Add(UnboxMatcher, RewriteUnboxAsPrimitiveCast);
            dict.Add(FullNameMatcher("System.Boolean System.String::Equals(System.String)"),
                     RewriteAsEqualityOperator);

            dict.Add(FullNameMatcher("System.Boolean System.Int32::Equals(System.Int32)"),
                     RewriteAsEqualityOperator);
            // The one-argument Int32.Parse maps to the global parseInt. The NumberStyles overload
            // and Boolean.Parse go to cil2as helper classes instead.
            dict.Add(FullNameMatcher("System.Int32 System.Int32::Parse(System.String)"),
                     i => RewriteAsBuiltinInvocation(i, "parseInt"));
            dict.Add(FullNameMatcher("System.Int32 System.Int32::Parse(System.String,System.Globalization.NumberStyles)"),
                     RewriteAsCil2asExtension);

            dict.Add(FullNameMatcher("System.Boolean System.Boolean::Parse(System.String)"),
                    RewriteAsCil2asExtension);

            dict.Add(FullNameMatcher("System.Boolean System.Single::Equals(System.Single)"),
                     RewriteAsEqualityOperator);

            // Single.GetHashCode() becomes int(f), which truncates the value. Int32.GetHashCode()
            // below simply becomes the integer itself.
            dict.Add(FullNameMatcher("System.Int32 System.Single::GetHashCode()"),
                     RewriteAsIntCast);
            dict.Add(FullNameMatcher("System.Int32 System.Int32::GetHashCode()"),
                     RewriteAsTargetObject);

            dict.Add(
                FullNameMatcher(
                    "System.Boolean System.Type::op_Equality(System.Type,System.Type)"),
                RewriteAsEqualityOperator);

            // Instance Equals goes to a helper with the receiver passed first: a.Equals(b) becomes
            // cil2as.ObjectOperations.Equals(a, b). ReferenceEquals below is static and becomes a
            // == b.
            dict.Add(FullNameMatcher("System.Boolean System.Object::Equals(System.Object)"),
                     RewriteAsCil2asExtension);
            dict.Add(
                FullNameMatcher(
                    "System.Boolean System.Object::ReferenceEquals(System.Object,System.Object)"),
                RewriteAsEqualityOperator);

            // Both NaN tests are static one-argument calls, so they become isNaN(x) with no
            // receiver.
            dict.Add(FullNameMatcher("System.Boolean System.Single::IsNaN(System.Single)"),
                     RewriteAsIsNaN);

            dict.Add(FullNameMatcher("System.Boolean System.Double::IsNaN(System.Double)"),
                     RewriteAsIsNaN);

            // System.Math
            dict.Add(FullNameMatcher("System.Double System.Math::Abs(System.Double)"),
                     RewriteMathInvocationTarget);
            // Each Math entry keeps the arguments and replaces the target with Math.<camel-cased
            // name>.
            dict.Add(FullNameMatcher("System.Single System.Math::Abs(System.Single)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Int32 System.Math::Abs(System.Int32)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Acos(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Asin(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Atan(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Atan2(System.Double,System.Double)"),
                     RewriteMathInvocationTarget);
            // Ceiling is named explicitly, because camel-casing it would not produce ceil.
            dict.Add(FullNameMatcher("System.Double System.Math::Ceiling(System.Double)"),
                     i => RewriteMathInvocationTargetTo(i, "ceil"));
            dict.Add(FullNameMatcher("System.Double System.Math::Cos(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Exp(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Floor(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Log(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Pow(System.Double,System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Round(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Sin(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Sqrt(System.Double)"),
                     RewriteMathInvocationTarget);
            dict.Add(FullNameMatcher("System.Double System.Math::Tan(System.Double)"),
                     RewriteMathInvocationTarget);

            // Formatted ToString for each numeric type becomes a static call on
            // cil2as.<TypeName>Operations, with the number as the first argument.
            dict.Add(FullNameMatcher("System.String System.Byte::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.SByte::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.Int16::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.UInt16::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.UInt32::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.Int32::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.Single::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.String System.Double::ToString(System.String)"),
                RewriteAsCil2asExtension);
            dict.Add(FullNameMatcher("System.Double System.Double::Parse(System.String)"),
                RewriteAsCil2asExtension);

            // Char.ToUpper is static, so only the character argument is passed. The namespace
            // comes from System.Char's namespace, not from "cil2as".
            dict.Add(FullNameMatcher("System.Char System.Char::ToUpper(System.Char)"),
                RewriteAsExtension);

            // CompareTo on each numeric type becomes cil2as.<TypeName>Operations.CompareTo(x, y),
            // and the new call carries a NotRenamed marker.
            dict.Add(FullNameMatcher("System.Int32 System.Byte::CompareTo(System.Byte)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.SByte::CompareTo(System.SByte)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.Int16::CompareTo(System.Int16)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.UInt16::CompareTo(System.UInt16)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.Int32::CompareTo(System.Int32)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.UInt32::CompareTo(System.UInt32)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.Int64::CompareTo(System.Int64)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.UInt64::CompareTo(System.UInt64)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.Single::CompareTo(System.Single)"),
                RewriteAsNotRenamedCil2asExtension);
            dict.Add(FullNameMatcher("System.Int32 System.Double::CompareTo(System.Double)"),
                RewriteAsNotRenamedCil2asExtension);

            return dict;
        }

        /// <summary>
        /// Object creation rewrites. Both String constructors become a static Constructor call on
        /// the String extension class.
        /// </summary>
        private static Dictionary<Predicate<MethodDefinition>, Action<ObjectCreateExpression>
            > ObjectCreationRewrites()
        {
            var dict = new Dictionary<Predicate<MethodDefinition>, Action<ObjectCreateExpression>>();

            dict.Add(FullNameMatcher("System.Void System.String::.ctor(System.Char[])"), RewriteAsExtensionInvocation);
            dict.Add(FullNameMatcher("System.Void System.String::.ctor(System.Char,System.Int32)"), RewriteAsExtensionInvocation);

            return dict;
        }

        /// <summary>
        /// The base call comes first so that children are rewritten before this node. The table
        /// action then edits or replaces the node.
        /// </summary>
        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            base.VisitMemberReferenceExpression(memberReferenceExpression, data);
            return WithErrorLoggingOn(memberReferenceExpression, () =>
                {
                    var action = RewriteFor(memberReferenceExpression);
                    if (action == null) return null;

                    action(memberReferenceExpression);
                    return null;
                });
        }

        public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
        {
            // Children, including the arguments, are rewritten first, so checks such as
            // IsCharCodeAt in RewriteAsAddOperator see the arguments in their rewritten form.
            base.VisitInvocationExpression(invocationExpression, data);
            return WithErrorLoggingOn(invocationExpression, () =>
                {
                    // Invocations with no Cecil method annotation are left untouched.
                    var method = invocationExpression.Annotation<MethodReference>();
                    if (method == null) return null;
                    // A true result stops here, so a String method with a table entry never also
                    // takes the fallback below.
                    if (_invocationRewriter.RewriteInvocation(invocationExpression)) return null;

                    // Fallback for any String or Char method without a table entry: a call on
                    // <Type>Operations in the declaring type's own namespace. Invocations of any
                    // other type without a match stay as they are.
                    if (Corlib.IsSystemString(method.DeclaringType) || Corlib.IsSystemChar(method.DeclaringType))
                        RewriteAsExtensionInvocation(method, invocationExpression);
                    return null;
                });
        }

        public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
        {
            base.VisitObjectCreateExpression(objectCreateExpression, data);
            return WithErrorLoggingOn(objectCreateExpression, () =>
                {
                    // The result is ignored, because object creation has no fallback.
                    _objectCreationRewriter.RewriteInvocation(objectCreateExpression);
                    return null;
                });
        }

        /// <summary>
        /// Returns null when the node has no member annotation or no entry matches. Since the keys
        /// are distinct full names, First never has to choose between two matches.
        /// </summary>
        private Action<MemberReferenceExpression> RewriteFor(MemberReferenceExpression memberReferenceExpression)
        {
            var member = memberReferenceExpression.Annotation<MemberReference>();
            if (member == null) return null;


            var actions =
                _memberReferenceRewrites.Where(pair => pair.Key(member));
            if (actions.Any())
                return actions.First().Value;
            return null;
        }

        /// <summary>
        /// The receiver is detached, not copied, so it moves from the old call into the ForObject
        /// argument list.
        /// </summary>
        private static void RewriteAsSystemTypeForObject(InvocationExpression expression)
        {
            expression.ReplaceWith(
                ActionScriptAstNodeBuilder.SystemType()
                                          .Invoke("ForObject", expression.TargetObject().Detach()));
        }

        /// <summary>
        /// The member name comes from the method reference, and hasThis is forced to true, so
        /// d.BeginInvoke(x, cb, s) becomes cil2as.DelegateOperations.BeginInvoke(d, x, cb, s).
        /// </summary>
        private static void RewriteDelegateMethod(InvocationExpression invocation)
        {
            RewriteInvocation(invocation,
                              "cil2as", "DelegateOperations",
                              invocation.Annotation<MethodReference>().Name,
                              true);
        }

        private static void RewriteAsExtension(InvocationExpression invocation)
        {
            RewriteAsExtensionInvocation(invocation.Annotation<MethodReference>(), invocation);
        }

        /// <summary>
        /// Same as RewriteAsExtension, but the helper class always lives in the "cil2as" namespace,
        /// whatever the method's own namespace.
        /// </summary>
        private static void RewriteAsCil2asExtension(InvocationExpression invocation)
        {
            RewriteAsExtensionInvocation(invocation.Annotation<MethodReference>(),
                                         invocation,
                                         "cil2as");
        }
        
        /// <summary>
        /// Builds the call with InvocationFrom rather than RewriteInvocation so that the NotRenamed
        /// marker can be attached before the new node replaces the old one.
        /// </summary>
        private static void RewriteAsNotRenamedCil2asExtension(InvocationExpression invocation)
        {
            var method = invocation.Annotation<MethodReference>();
            var newInvocation = InvocationFrom(invocation,
                                               "cil2as",
                                               ExtensionTypeNameFor(method),
                                               InvokedMemberName(invocation),
                                               method.HasThis);
            newInvocation.AddAnnotation(new NotRenamed());
            invocation.ReplaceWith(newInvocation);
        }
        
        private static void RewriteAsIsNaN(InvocationExpression invocation)
        {
            RewriteAsBuiltinInvocation(invocation, "isNaN");
        }

        /// <summary>
        /// Only the arguments survive, so this suits static methods. On an instance call the
        /// receiver would be dropped.
        /// </summary>
        private static void RewriteAsBuiltinInvocation(InvocationExpression invocation, string builtin)
        {
            invocation.ReplaceWith(
                      builtin
                          .ToIdentifier()
                          .Invoke(invocation.Arguments.DetachAll()));
        }

        /// <summary>
        /// The value becomes a literal node; Boolean.TrueString, for example, becomes the string
        /// literal "True".
        /// </summary>
        private static void RewriteAsPrimitiveExpression(MemberReferenceExpression memberRef, object value)
        {
            memberRef.ReplaceWith(value.ToExpression());
        }

        /// <summary>
        /// Renames the accessed member in place, as with String.Length, and drops the
        /// OriginalMethod annotation together with the original name.
        /// </summary>
        private static void RewriteAsCamelCase(MemberReferenceExpression memberReferenceExpression)
        {
            memberReferenceExpression.MemberName = memberReferenceExpression.MemberName.ToCamelCase();
            RemoveOriginalMethodAnnotationFrom(memberReferenceExpression);
        }

        /// <summary>
        /// Array.Length uses this alone: the name stays as written and only the OriginalMethod
        /// annotations are removed.
        /// </summary>
        private static void RemoveOriginalMethodAnnotationFrom(IAnnotatable node)
        {
            node.RemoveAnnotations<OriginalMethod>();
        }

        private static void RewriteAsEqualityOperator(InvocationExpression invocation)
        {
            RewriteAsBinaryOperatorExpression(invocation, BinaryOperatorType.Equality);
        }

        private static void RewriteAsInequalityOperator(InvocationExpression invocation)
        {
            RewriteAsBinaryOperatorExpression(invocation, BinaryOperatorType.InEquality);
        }

        /// <summary>
        /// When concatenating, a charCodeAt call on either side is renamed to charAt, so s +
        /// t.charCodeAt(i) appends a character rather than its numeric code. The check needs
        /// exactly two arguments.
        /// </summary>
        private static void RewriteAsAddOperator(InvocationExpression invocation)
        {
            if (invocation.Arguments.Count == 2)
            {
                if (IsCharCodeAt(invocation.Arguments.Last()))
                    ReplaceCharCodeAtWithCharAt((InvocationExpression) invocation.Arguments.Last());
                if (IsCharCodeAt(invocation.Arguments.First()))
                    ReplaceCharCodeAtWithCharAt((InvocationExpression) invocation.Arguments.First());
            }          
            RewriteAsBinaryOperatorExpression(invocation, BinaryOperatorType.Add);
        }

        /// <summary>
        /// The cast assumes the call's target is a member access, which IsCharCodeAt has already
        /// confirmed.
        /// </summary>
        private static void ReplaceCharCodeAtWithCharAt(InvocationExpression invocation)
        {
            ((MemberReferenceExpression) invocation.Target).MemberName = "charAt";
        }

        /// <summary>
        /// True only for a call whose target is a member access named exactly "charCodeAt"; any
        /// other expression returns false.
        /// </summary>
        private static bool IsCharCodeAt(Expression expression)
        {
            var invocationExpression = expression as InvocationExpression;
            if (invocationExpression != null)
            {
                var memberReferenceExpression = invocationExpression.Target as MemberReferenceExpression;
                return null != memberReferenceExpression && memberReferenceExpression.MemberName == "charCodeAt";
            }
            return false;
        }


        private static void RewriteAsIntCast(InvocationExpression invocation)
        {
            invocation.ReplaceWith(
                        "int".ToIdentifier().Invoke(invocation.TargetObject().Detach()));
        }

        /// <summary>
        /// Expands CompareExchange(ref loc, value, comparand) into an immediately invoked function:
        /// original = loc; if original == comparand, assign loc = value; return original. Like the
        /// .NET method, the expression yields the value held before any exchange.
        /// </summary>
        private void RewriteCompareExchange(InvocationExpression invocation)
        {
            // Indexing requires at least three arguments: location, new value and comparand, in
            // that order.
            var args = invocation.Arguments.DetachAll().ToArray();
            ActionScriptExpression location = args[0],
                                   value = args[1],
                                   comparand = args[2];

            var body = new BlockStatement();
            body.Add(new VariableDeclarationStatement(_primitiveTypeBuilder.Int(), "original", location));
            // The location node is already attached to the variable declaration, so the assignment
            // target must be a clone.
            body.Add(new IfElseStatement("original".ToIdentifier().Equal(comparand),
                                         new BlockStatement {location.Clone().Assign(value)}));
            body.Add(new ReturnStatement("original".ToIdentifier()));

            var anonymousMethod = new AnonymousMethodExpression(body);
            // The function expression is cast to int and then invoked, so the whole replacement is
            // an int-typed expression.
            var expression = anonymousMethod.CastTo(_primitiveTypeBuilder.Int());
            invocation.ReplaceWith(expression.Invoke());
        }

        /// <summary>
        /// c.Call(new object[] { a, b }) becomes c(a, b). Single and the cast throw unless the only
        /// argument is an array creation expression.
        /// </summary>
        private static void RewriteAsCallableInvocation(InvocationExpression invocation)
        {
            var methodArgs = (ArrayCreateExpression) invocation.Arguments.Single();
            var target = invocation.TargetObject().Detach();
            invocation.ReplaceWith(target.Invoke(methodArgs.Initializer.Elements.DetachAll()));
        }

        private static void RewriteAsTargetObjectInvocation(InvocationExpression invocation)
        {
            invocation.ReplaceWith(
                                invocation.TargetObject().Detach().Invoke(invocation.Arguments.DetachAll()));
        }

        /// <summary>
        /// Drops the call entirely and keeps only the receiver, so i.GetHashCode() becomes i.
        /// </summary>
        private static void RewriteAsTargetObject(InvocationExpression invocation)
        {
            invocation.ReplaceWith(
                                invocation.TargetObject().Detach());
        }

        /// <summary>
        /// The helper class is looked up in the declaring type's own namespace. For instance
        /// methods the receiver becomes the first argument.
        /// </summary>
        private static void RewriteAsExtensionInvocation(MethodReference method, InvocationExpression invocationExpression)
        {
            RewriteAsExtensionInvocation(method, invocationExpression, ExtensionNamespaceFor(method));            
        }

        private static void RewriteAsExtensionInvocation(MethodReference method, InvocationExpression invocationExpression, string extensionClassNamespace)
        {
            RewriteInvocation(invocationExpression,
                              extensionClassNamespace,
                              ExtensionTypeNameFor(method),
                              InvokedMemberName(invocationExpression),
                              method.HasThis);
        }

        /// <summary>
        /// new string(chars) becomes &lt;String namespace&gt;.StringOperations.Constructor(chars).
        /// The Cecil constructor stays annotated on the call, and its target is marked with the
        /// original method.
        /// </summary>
        private static void RewriteAsExtensionInvocation(ObjectCreateExpression oce)
        {
            var method = oce.Annotation<MethodReference>();
            var invocationExpression =
                ExtensionTypeFor(method)
                    .Invoke("Constructor",
                            oce.Arguments.DetachAll()).WithAnnotation(method);
            invocationExpression.Target.AnnotateWithOriginalMethod();
            oce.ReplaceWith(invocationExpression);
        }

        private static AstType ExtensionTypeFor(MethodReference ctor)
        {
            return AstTypeFor(ExtensionNamespaceFor(ctor),
                              ExtensionTypeNameFor(ctor));
        }

        private static string ExtensionNamespaceFor(MethodReference method)
        {
            return method.DeclaringType.SafeNamespace();
        }

        /// <summary>
        /// String methods are split between two helper classes. Signatures in the list below give
        /// "StringOperations2", so Substring(Int32) maps there, while unlisted ones such as
        /// ToUpper's fallback callers get "StringOperations". Other types get
        /// &lt;Name&gt;Operations.
        /// </summary>
        private static string ExtensionTypeNameFor(MethodReference method)
        {
            if (method.DeclaringType.MetadataType == MetadataType.String)
                return IsStringExtensionStillImplementedInActionScript(method) ? "StringOperations" : "StringOperations2";
            return ExtensionTypeNameFor(method.DeclaringType);
        }

        /// <summary>
        /// The matchers are rebuilt on every call. The result is true only when none of the twelve
        /// listed signatures matches.
        /// </summary>
        private static bool IsStringExtensionStillImplementedInActionScript(MethodReference method)
        {
            Predicate<MemberReference>[] extensionsStillImplementedInAS = {
                FullNameMatcher("System.Int32 System.String::Compare(System.String,System.Int32,System.String,System.Int32,System.Int32)"),
                FullNameMatcher("System.String System.String::Substring(System.Int32)"),
                FullNameMatcher("System.String System.String::Substring(System.Int32,System.Int32)"),
                FullNameMatcher("System.Int32 System.String::LastIndexOf(System.Char)"),
                FullNameMatcher("System.String System.String::Copy(System.String)"),
                FullNameMatcher("System.Void System.String::CopyTo(System.Int32,System.Char[],System.Int32,System.Int32)"),
                FullNameMatcher("System.Int32 System.String::IndexOfAny(System.Char[])"),
                FullNameMatcher("System.Int32 System.String::LastIndexOfAny(System.Char[])"),
                FullNameMatcher("System.String System.String::PadLeft(System.Int32)"),
                FullNameMatcher("System.String System.String::PadRight(System.Int32)"),
                FullNameMatcher("System.String System.String::PadRight(System.Int32,System.Char)"),
                FullNameMatcher("System.String System.String::PadLeft(System.Int32,System.Char)")
            }; 
            return !extensionsStillImplementedInAS.Any(matcher => matcher(method));
        }

        /// <summary>
        /// Simple name plus "Operations", so Int32 gives Int32Operations; the namespace is chosen
        /// separately.
        /// </summary>
        private static string ExtensionTypeNameFor(TypeReference declaringType)
        {
            return declaringType.Name + "Operations";
        }

        /// <summary>
        /// Builds namespace.Type.method(args) from an existing call. The arguments are detached
        /// from the old call, so it must not be reused afterwards.
        /// </summary>
        private static InvocationExpression InvocationFrom(InvocationExpression invocationExpression,
                                                             string @namespace,
                                                             string declaringTypeName,
                                                             string methodName,
                                                             bool hasThis = false)
        {
            var ast = AstTypeFor(@namespace, declaringTypeName);
            var args = invocationExpression.Arguments.DetachAll();
            // For instance methods the receiver is moved to the front: s.Foo(a) becomes
            // Type.Foo(s, a).
            var newArgs = hasThis
                ? new[] {invocationExpression.TargetObject().Detach()}.Concat(args)
                : args;
            // Annotations of the old call and its target are copied onto the new call and its
            // target, so the Cecil method reference stays reachable.
            var result =
                ast.Invoke(methodName, newArgs).WithAnnotations(invocationExpression);
            result.Target.WithAnnotations(invocationExpression.Target);
            return result;
        }

        private static void RewriteInvocation(InvocationExpression invocationExpression,
                                               string @namespace,
                                               string declaringTypeName,
                                               string methodName,
                                               bool hasThis = false)
        {
            invocationExpression.ReplaceWith(InvocationFrom(invocationExpression, @namespace, declaringTypeName, methodName, hasThis));
        }

        static AstType AstTypeFor(string @namespace, string declaringTypeName)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, declaringTypeName);
        }

        /// <summary>
        /// Replaces the whole target, dropping the receiver expression, so it suits static calls
        /// like Math.Abs(x), which becomes Math.&lt;method&gt;(x).
        /// </summary>
        private static void RewriteInvocationTarget(InvocationExpression invocation, string declaringType, string method)
        {
            invocation.Target = declaringType
                .ToIdentifier()
                .Member(method);
        }

        /// <summary>
        /// Renames the member in place and keeps the receiver. The cast throws if the target is not
        /// a member access.
        /// </summary>
        private static void RewriteInvocationTargetMember(InvocationExpression invocation, string methodName)
        {
            ((MemberReferenceExpression) invocation.Target).MemberName = methodName;
            RemoveOriginalMethodAnnotationFrom(invocation.Target);
        }

        /// <summary>
        /// Two arguments mean a static operator, op(a, b) becomes a op b; one argument means an
        /// instance call, x.Equals(y) becomes x op y. Any other count throws.
        /// </summary>
        private static void RewriteAsBinaryOperatorExpression(InvocationExpression invocation, BinaryOperatorType op)
        {
            var args = DetachArgumentsFrom(invocation);

            var argCount = args.Length;
            if (argCount == 2)
                invocation.ReplaceWith(new ActionScriptNetBinaryOperatorExpression(args[0], op, args[1]));
            else if (argCount == 1)
                invocation.ReplaceWith(new ActionScriptNetBinaryOperatorExpression(
                                           invocation.TargetObject().Detach(), op, args[0]));
            else
                throw new InvalidOperationException();
        }

        private static ActionScriptExpression[] DetachArgumentsFrom(InvocationExpression invocation)
        {
            return invocation.Arguments.DetachAll().ToArray();
        }

        private static void RewriteMathInvocationTargetTo(InvocationExpression invocation, string method)
        {
            RewriteInvocationTarget(invocation, "Math", method);
        }

        /// <summary>
        /// The ActionScript name is the camel-cased C# name as written in the call.
        /// </summary>
        private static void RewriteMathInvocationTarget(InvocationExpression invocation)
        {
            RewriteMathInvocationTargetTo(invocation, InvokedMemberName(invocation).ToCamelCase());
        }

        /// <summary>
        /// args[0] must be a string literal naming the operator; args[1] and args[2] become the
        /// left and right operands.
        /// </summary>
        private static void RewriteRuntimeServicesInvokeBinaryOperator(InvocationExpression invocation)
        {
            var args = DetachArgumentsFrom(invocation);
            var methodName = PrimitiveStringValue(args[0]);
            invocation.ReplaceWith(new ActionScriptNetBinaryOperatorExpression(args[1],
                                                                                BinaryOperator.ForMethodName(methodName),
                                                                                args[2]));
        }

        /// <summary>
        /// The cast throws if the expression is not a literal or its value is not a string.
        /// </summary>
        private static string PrimitiveStringValue(ActionScriptExpression expression)
        {
            return (string) ((PrimitiveExpression) expression).Value;
        }

        /// <summary>
        /// The argument is removed from the call before the call node is replaced, then it is cast
        /// to the method's return type, which is Int32 for the IntPtr conversion.
        /// </summary>
        private static void RewriteExplicitOperatorToCast(InvocationExpression invocation)
        {
            var argument = invocation.Arguments.First();
            argument.Remove();
            invocation.ReplaceWith(argument.CastTo(invocation.Annotation<MethodReference>().ReturnType));
        }

        /// <summary>
        /// Reads the name from the call's syntax, which requires the target to be a member access.
        /// </summary>
        static string InvokedMemberName(InvocationExpression invocation)
        {
            return invocation.TargetMemberReferenceExpression().MemberName;
        }

        /// <summary>
        /// Matches by declaring type and method name only, so every overload with that name is
        /// included.
        /// </summary>
        private static Predicate<MethodDefinition> DelegateMethod(string methodName)
        {
            return m => m.DeclaringType.IsDelegate() && m.Name == methodName;
        }

        /// <summary>
        /// Compares against Cecil's FullName string exactly; any difference in spelling or
        /// parameter types fails the match.
        /// </summary>
        private static Predicate<MemberReference> FullNameMatcher(string match)
        {
            return m => m.FullName == match;
        }

        /// <summary>
        /// Matches a RuntimeServices method whose name starts with Unbox, takes a single Object
        /// parameter and returns a type with a builtin ActionScript name. The mapping is looked up
        /// even when the other checks fail.
        /// </summary>
        private static bool UnboxMatcher(MethodDefinition reference)
        {
            var actionScriptBuiltinType = TypeMapper.BuiltinActionScriptTypeNameFor(reference.ReturnType.FullName);
            return reference.Name.StartsWith("Unbox") &&
                   reference.DeclaringType.FullName == "Boo.Lang.Runtime.RuntimeServices" &&
                   reference.Parameters.Count == 1 &&
                   reference.Parameters[0].ParameterType.FullName == "System.Object" &&
                   actionScriptBuiltinType != null;
        }

        /// <summary>
        /// Unbox(o) becomes &lt;builtin name&gt;(o). UnboxMatcher has already ensured that the
        /// lookup here yields a name.
        /// </summary>
        private static void RewriteUnboxAsPrimitiveCast(InvocationExpression invocation)
        {
            invocation.ReplaceWith(TypeMapper.BuiltinActionScriptTypeNameFor(invocation.Annotation<MethodReference>().ReturnType.FullName)
                                             .ToIdentifier()
                                             .Invoke(invocation.Arguments.DetachAll()));
        }
    }
}
