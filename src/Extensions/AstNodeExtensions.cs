/*
 * Chainable helpers for NRefactory AST nodes: detaching them, inserting first, attaching
 * annotations, cloning, and looking up enclosing ancestors. Most of them return the node they were
 * given, so calls can be chained.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    // ReSharper disable PossibleInvalidOperationException
    internal static class AstNodeExtensions
    {
        /// <summary>
        /// Removing the node from its parent lets it be inserted elsewhere. Returning the node
        /// makes that a single expression.
        /// </summary>
        public static T Detach<T>(this T node) where T : AstNode
        {
            node.Remove();
            return node;
        }

        public static IEnumerable<T> DetachAll<T>(this IEnumerable<T> nodes) where T : AstNode
        {
            // Lazy: a node is detached only when its item in the result is enumerated.
            return nodes.Select(e => e.Detach());
        }


        public static void RemoveAll<T>(this AstNodeCollection<T> nodes) where T : AstNode
        {
            foreach (var node in nodes)
                nodes.Remove(node);
        }

        public static void InsertFirst<T>(this AstNodeCollection<T> nodes, T node) where T : AstNode
        {
            // InsertBefore needs an existing sibling to anchor on, so an empty collection falls
            // back to Add.
            if (nodes.Count > 0)
                nodes.InsertBefore(nodes.First(), node);
            else
                nodes.Add(node);
        }

        public static T WithTypeInformation<T>(this T node, TypeReference inferredType) where T : AstNode
        {
            return node.WithAnnotation(new TypeInformation(inferredType));
        }

        public static T WithAnnotation<T>(this T node, object annotation) where T : AbstractAnnotatable
        {
            node.AddAnnotation(annotation);
            return node;
        }

        public static T WithAnnotations<T>(this T node, IAnnotatable annotated) where T : IAnnotatable
        {
            // Copies every annotation of the source onto the node. The source keeps its own
            // annotations.
            foreach (var annotation in annotated.Annotations)
                node.AddAnnotation(annotation);
            return node;
        }

        public static bool HasAnnotation<T>(this AstNode node) where T : class
        {
            // True when the node has any annotation that Annotation<T> finds for T.
            return node.Annotation<T>() != null;
        }

        public static IEnumerable<T> CloneAll<T>(this IEnumerable<T> nodes) where T : AstNode
        {
            // Each node is deep-cloned and cast back to T. Like DetachAll, this runs lazily.
            return nodes.Select(e => (T) e.Clone());
        }

        public static MethodDeclaration EnclosingMethod(this AstNode node)
        {
            return node.Enclosing<MethodDeclaration>();
        }

        public static TypeDeclaration EnclosingType(this AstNode node)
        {
            return node.Enclosing<TypeDeclaration>();
        }

        public static T Enclosing<T>(this AstNode node) where T : AstNode
        {
            // Ancestors starts at the parent, so the node itself is never returned. The result is
            // null when no ancestor of type T exists.
            return node.Ancestors.OfType<T>().FirstOrDefault();
        }

        public static T EnclosingOrDefault<T>(this AstNode node) where T : AstNode
        {
            // Does the same lookup as Enclosing and returns null in the same case.
            return node.Ancestors.OfType<T>().FirstOrDefault();
        }

        public static IEnumerable<T> Descendants<T>(this AstNode node) where T : AstNode
        {
            return node.Descendants.OfType<T>();
        }

        /// <summary>
        /// Extension form of AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod.
        /// </summary>
        public static void AnnotateWithOriginalMethod(this AstNode node)
        {
            Decompiler.Transforms.AnnotateOriginalMethodReferences.AnnotateWithOriginalMethod(node);
        }

        /// <summary>
        /// Visits with null as the data, for visitors that do not use it.
        /// </summary>
        public static void AcceptVisitor(this AstNode node, IAstVisitor<object, object> visitor)
        {
            // Passes null as the data, for visitors that ignore it.
            node.AcceptVisitor(visitor, null);
        }
    }

    // ReSharper restore PossibleInvalidOperationException
}
