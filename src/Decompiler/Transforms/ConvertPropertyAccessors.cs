using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Replaces each property and indexer declaration by one method per accessor. Accessors of
	/// simple properties are marked as getter or setter, so they print as "function get/set";
	/// accessors with index parameters stay plain methods under their own names (get_Item), which
	/// the uses of the indexer call.
	/// </summary>
	class ConvertPropertyAccessors : DepthFirstAstTransform
	{
		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);
			var indexer = indexerExpression.Annotation<PropertyDefinition>();
			if (indexer == null)
				return null;
			// a[i] = v becomes a.set_Item(i, v) and any other a[i] becomes a.get_Item(i).
			if (indexerExpression.IsBeingAssignedTo())
				indexerExpression.Parent.ReplaceWith(AccessorCall(indexerExpression, indexer.SetMethod, ((AssignmentExpression) indexerExpression.Parent).Right.Detach()));
			else
				indexerExpression.ReplaceWith(AccessorCall(indexerExpression, indexer.GetMethod));
			return null;
		}

		static InvocationExpression AccessorCall(IndexerExpression indexerExpression, MethodDefinition accessor, params Expression[] value)
		{
			var reference = indexerExpression.Annotation<MethodReference>();
			return indexerExpression.Target.Detach()
				.Invoke(accessor.Name, indexerExpression.Arguments.DetachAll().Concat(value))
				.WithAnnotation(reference != null && reference.Name == accessor.Name ? reference : accessor);
		}

		public override object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
		{
			// The accessor bodies are visited first, for the indexer uses in them.
			base.VisitPropertyDeclaration(propertyDeclaration, data);
			ReplaceByAccessors(propertyDeclaration, propertyDeclaration.Getter, propertyDeclaration.Setter, Enumerable.Empty<ParameterDeclaration>());
			return null;
		}

		public override object VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
		{
			base.VisitIndexerDeclaration(indexerDeclaration, data);
			ReplaceByAccessors(indexerDeclaration, indexerDeclaration.Getter, indexerDeclaration.Setter, indexerDeclaration.Parameters);
			return null;
		}

		static void ReplaceByAccessors(EntityDeclaration property, Accessor getter, Accessor setter, IEnumerable<ParameterDeclaration> indexParameters)
		{
			if (!getter.IsNull)
				property.Parent.InsertChildBefore(property, MethodFor(property, getter, indexParameters, property.ReturnType.Clone()), Roles.TypeMemberRole);
			if (!setter.IsNull)
			{
				var method = MethodFor(property, setter, indexParameters, new PrimitiveType("void"));
				var definition = setter.Annotation<MethodDefinition>();
				var value = new ParameterDeclaration(property.ReturnType.Clone(), "value");
				if (definition != null)
					value.AddAnnotation(definition.Parameters.Last());
				method.Parameters.Add(value);
				property.Parent.InsertChildBefore(property, method, Roles.TypeMemberRole);
			}
			property.Remove();
		}

		static MethodDeclaration MethodFor(EntityDeclaration property, Accessor accessor, IEnumerable<ParameterDeclaration> indexParameters, AstType returnType)
		{
			var definition = accessor.Annotation<MethodDefinition>();
			var isSimple = definition != null && definition.IsSimplePropertyAccessor();
			var method = new MethodDeclaration
			{
				// An accessor's own modifiers (private set) narrow the property's accessibility.
				Modifiers = accessor.Modifiers == Modifiers.None ? property.Modifiers : (property.Modifiers & ~Modifiers.VisibilityMask) | accessor.Modifiers,
				Name = isSimple || definition == null ? property.Name : definition.Name,
				ReturnType = returnType,
				Body = accessor.Body.Detach()
			}.WithAnnotations(accessor);

			var index = 0;
			foreach (var parameter in indexParameters)
			{
				// Index parameters are annotated with the Cecil parameters of this accessor.
				var clone = (ParameterDeclaration) parameter.Clone();
				if (definition != null)
				{
					clone.RemoveAnnotations<ParameterDefinition>();
					clone.AddAnnotation(definition.Parameters[index]);
				}
				method.Parameters.Add(clone);
				index++;
			}
			if (isSimple)
				method.AddAnnotation(definition.IsGetter ? MethodSemantic.Getter : MethodSemantic.Setter);
			return method;
		}
	}
}
