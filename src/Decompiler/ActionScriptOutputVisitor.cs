/*
 * Prints NRefactory C# syntax trees as ActionScript source, on top of the shared EcmaScript
 * visitor. It overrides type, field and method declarations, arrays and member references. Arrays
 * become Vector.<T> types, getter and setter annotations become get and set functions, and a
 * class's base types are split into extends and implements. Because CollapseNameSpaces is true, a
 * namespace annotation on a declaration or reference is folded into the identifier as an
 * underscore-joined prefix. Declarations and uses follow the same rule, so the names match.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
    internal class ActionScriptOutputVisitor : EcmaScriptOutputVisitor
	{
		public ActionScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{
		}

		public ActionScriptOutputVisitor(TextWriter writer) : base(writer)
		{
		}

        /// <summary>
        /// The first base type decides. If it is not an interface, it becomes extends and the rest
        /// implements, so [Base, IFoo, IBar] gives "extends Base implements IFoo, IBar ". If it is
        /// an interface, all of them are implemented.
        /// </summary>
        private void WriteBaseTypes(IEnumerable<AstType> baseTypes)
        {
            var baseType = baseTypes.FirstOrDefault();
            if (baseType == null) return;
            if (!baseType.IsInterface())
            {
                WriteExtends(baseType);
                WriteImplements(baseTypes.Skip(1));
                return;
            }
            WriteImplements(baseTypes);

        }

        private void WriteImplements(IEnumerable<AstType> interfaces)
        {
            WriteBaseTypes(interfaces, "implements ");
        }

        private void WriteBaseTypes(IEnumerable<AstType> interfaces, string implementsOrExtends)
        {
            // An empty list writes nothing, so no keyword is left dangling.
            if (!interfaces.Any()) return;
            Write(implementsOrExtends);
            WriteCommaSeparatedListOf(interfaces);
            Write(" ");
        }

        private void WriteExtends(AstType baseType)
        {
            Write("extends ");
            Visit(baseType);
            Write(" ");
        }

        private void WriteConst(VariableInitializer variable, AstType type)
        {
            WriteDeclaration("const ", NameFor(variable), type);
            WriteInitializer(variable);
        }

        private void WriteSealedAsFinal(EntityDeclaration node)
        {
            if (node.IsSealed())
                Write("final ");
        }

        private void WriteAccessibility(EntityDeclaration node)
        {
            // A namespace name replaces the access keyword only when names are not collapsed.
            // Otherwise, anything IsPrivate does not report is written public.
            if (!CollapseNameSpaces)
            {
                var ns = node.Namespace();
                if (ns != null)
                {
                    Write(ns.Name);
                    Write(" ");
                    return;
                }
            }
            Write(node.IsPrivate() ? "private " : "public ");
        }

        protected bool CollapseNameSpaces { get { return true; } }

        private void WriteVectorType(AstType type)
        {
            VectorBegin();
            WriteType(type);
            VectorEnd();
        }

        private void VectorEnd()
        {
            Write(">");
        }

        private void VectorBegin()
        {
            Write("Vector.<");
        }


        public override object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
        {
            // With an initializer, the result is a Vector conversion call, "Vector.<T>(...)"
            // without new. Without one, it is "new Vector.<T>(n)", and anything other than exactly
            // one size argument, such as two dimensions, throws.
            if (!arrayCreateExpression.Initializer.IsNull)
            {
                WriteVectorType(arrayCreateExpression.Type);
                Write("(");
                Visit(arrayCreateExpression.Initializer);
                Write(")");
            }
            else
            {
                if(arrayCreateExpression.Arguments.Count != 1)
                    throw new InvalidOperationException();
                Write("new ");
                WriteVectorType(arrayCreateExpression.Type);
                Write("(");
                Visit(arrayCreateExpression.Arguments.Single());
                Write(")");
            }
            return null;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            WriteLine();
            WriteModifiers(typeDeclaration);
            var isInterface = typeDeclaration.IsInterface();
            Write(isInterface ? "interface " : "class ");
            Write(typeDeclaration.Name);
            Write(" ");
            // An interface may only extend other interfaces, so its whole base list follows
            // extends.
            if (isInterface)
                WriteBaseTypes(typeDeclaration.BaseTypes, "extends "); else
                WriteBaseTypes(typeDeclaration.BaseTypes);
            WriteBlockOf(typeDeclaration.Members, true);
            return null;
        }

        private void WriteModifiers(EntityDeclaration node)
        {
            // Modifiers come out in the order override, access, static, final.
            if (node.IsOverride())
                Write("override ");
            WriteAccessibility(node);
            if (node.IsStatic())
                Write("static ");
            WriteSealedAsFinal(node);
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            WriteLine();
            WriteModifiers(fieldDeclaration);
            // Single throws when a declaration has more than one declarator, so each field must be
            // declared on its own.
            VariableInitializer variable = fieldDeclaration.Variables.Single();
            if (fieldDeclaration.IsConst())
            {
                // C# constants are implicitly static, so they become static const members.
                Write("static ");
                WriteConst(variable, fieldDeclaration.ReturnType);
            }
            else
                WriteVariable(variable, fieldDeclaration.ReturnType);
            WriteLine(";");
        	return null;
        }

        protected override void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
        {
            var declaringType = methodDeclaration.DeclaringType();
            // Interface methods get no modifiers and no body, only the signature closed with a
            // semicolon.
            var declaringTypeIsInterface = declaringType.IsInterface();
            WriteLine();
            if (!declaringTypeIsInterface)
                WriteModifiers(methodDeclaration);
            Write("function ");
            WriteMethodSemantic(methodDeclaration);
            Write(NameFor(methodDeclaration));
            WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
            WriteDeclaredType(methodDeclaration.ReturnType);
            if (!declaringTypeIsInterface)
            {
                Write(" ");
                Visit((AstNode)methodDeclaration.Body);
            }
            else
                WriteLine(";");
        }

        private string NameFor(MethodDeclaration methodDeclaration)
        {
            if (!CollapseNameSpaces)
                return methodDeclaration.Name;
            var ns = methodDeclaration.Namespace();
            // A method Foo annotated with namespace ns is named "ns_Foo"; without an annotation,
            // the name is unchanged.
            var nsPrefix = ns == null ? "" : ns.Name + "_" ;
            return nsPrefix + methodDeclaration.Name;
        }

        protected override string NameFor(VariableInitializer variable)
        {
            if (!CollapseNameSpaces)
                return variable.Name;
            // The namespace annotation is read from the variable's parent declaration, not from
            // the variable itself.
            var ns = variable.Parent.Namespace();
            string nsPrefix = ns == null ? "" : ns.Name + "_";
            return nsPrefix + variable.Name;
        }

        private void WriteMethodSemantic(MethodDeclaration methodDeclaration)
        {
            var methodSemantic = methodDeclaration.Annotation<MethodSemantic>();
            // A method with neither a Getter nor a Setter annotation gets neither keyword.
            if (methodSemantic == MethodSemantic.Getter)
                Write("get ");
            if (methodSemantic == MethodSemantic.Setter)
                Write("set ");
        }

        public override object VisitComposedType(ComposedType composedType, object data)
        {
            // Each rank specifier adds one Vector level: T[][] becomes Vector.<Vector.<T>>, while
            // T[,] has one specifier and so gets one level.
            var dimensions = composedType.ArraySpecifiers.Count;
            for (var i = 0; i < dimensions; i++)
                VectorBegin();
            WriteType(composedType.BaseType);
            for (var i = 0; i < dimensions; i++)
                VectorEnd();
            return null;
        }

		protected override void WriteDeclaredType(AstType varType)
		{
			Write(": ");
			WriteType(varType);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            WriteNamespaceOf(identifierExpression);
            Write(identifierExpression.Identifier);
            var typeArguments = identifierExpression.TypeArguments;
            // Generic arguments use ActionScript's ".<...>" form, as in Vector.<T>.
            if (typeArguments.Count > 0)
            {
                Write(".<");
                WriteCommaSeparatedListOf(typeArguments);
                Write(">");
            }
            return null;
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            Visit(memberReferenceExpression.Target);
            Write(".");
            // The prefix comes after the dot, giving target.ns_Member, the same name NameFor gives
            // a method or field declaration.
            WriteNamespaceOf(memberReferenceExpression);
            Write(memberReferenceExpression.MemberName);
            return null;
        }

        private void WriteNamespaceOf(AbstractAnnotatable node)
        {
            var ns = node.Namespace();
            if (ns != null)
            {
                Write(ns.Name);
                // "::" is written only when names are not collapsed.
                Write(!CollapseNameSpaces ? "::" : "_");
            }
        }
    }
}
