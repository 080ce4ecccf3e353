using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Events with accessors become their add and remove methods; field-like events become their
	/// backing field.
	/// </summary>
	class EraseEvents : DepthFirstAstTransform
	{
		public override object VisitCustomEventDeclaration(CustomEventDeclaration eventDeclaration, object data)
		{
			foreach (var accessor in new[] { eventDeclaration.AddAccessor, eventDeclaration.RemoveAccessor }.Where(a => !a.IsNull))
				eventDeclaration.Parent.InsertChildBefore(eventDeclaration, MethodFor(eventDeclaration, accessor), Roles.TypeMemberRole);
			eventDeclaration.Remove();
			return null;
		}

		public override object VisitEventDeclaration(EventDeclaration eventDeclaration, object data)
		{
			var definition = eventDeclaration.Annotation<EventDefinition>();
			if (definition != null && (eventDeclaration.DeclaringType().IsInterface() || eventDeclaration.IsAbstract()))
			{
				// Events without a body become the signatures of their add and remove methods.
				foreach (var accessor in new[] { definition.AddMethod, definition.RemoveMethod })
					eventDeclaration.Parent.InsertChildBefore(eventDeclaration, new MethodDeclaration
					{
						Modifiers = eventDeclaration.Modifiers,
						Name = accessor.Name,
						ReturnType = new PrimitiveType("void"),
						Parameters = { new ParameterDeclaration(eventDeclaration.ReturnType.Clone(), "value").WithAnnotation(accessor.Parameters.Single()) }
					}.WithAnnotation(accessor), Roles.TypeMemberRole);
				eventDeclaration.Remove();
				return null;
			}
			// A field-like event is its backing field.
			var field = new FieldDeclaration
			{
				Modifiers = eventDeclaration.Modifiers,
				ReturnType = eventDeclaration.ReturnType.Clone()
			};
			var backingField = definition != null ? definition.DeclaringType.Fields.FirstOrDefault(f => f.Name == definition.Name) : null;
			if (backingField != null)
				field.AddAnnotation(KeptReferenceTo(backingField));
			field.Variables.AddRange(eventDeclaration.Variables.DetachAll().ToList());
			eventDeclaration.ReplaceWith(field);
			return null;
		}

		/// <summary>
		/// The backing field of an event is compiler-generated, like the cached delegates that
		/// EraseDelegates drops; annotated with a plain reference to itself in place of its
		/// definition, it stays declared for the accessors and the code that use it.
		/// </summary>
		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			var field = fieldDeclaration.Definition();
			if (field != null && field.DeclaringType.Events.Any(e => e.Name == field.Name))
			{
				fieldDeclaration.RemoveAnnotations<FieldDefinition>();
				fieldDeclaration.AddAnnotation(KeptReferenceTo(field));
			}
			return base.VisitFieldDeclaration(fieldDeclaration, data);
		}

		static FieldReference KeptReferenceTo(FieldDefinition backingField)
		{
			return new FieldReference(backingField.Name, backingField.FieldType, backingField.DeclaringType);
		}

		/// <summary>
		/// Subscriptions (x.E += h, written x.E = x.E + h after EraseCompoundAssignmentOperators)
		/// become calls of the add or remove method.
		/// </summary>
		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			base.VisitAssignmentExpression(assignmentExpression, data);
			var definition = assignmentExpression.Left.Annotation<EventDefinition>();
			var combination = assignmentExpression.Right as BinaryOperatorExpression;
			var isCompound = assignmentExpression.Operator != AssignmentOperatorType.Assign;
			if (definition == null || (!isCompound && combination == null))
				return null;
			var isAdd = isCompound ? assignmentExpression.Operator == AssignmentOperatorType.Add : combination.Operator == BinaryOperatorType.Add;
			var handler = isCompound ? assignmentExpression.Right : combination.Right;
			var accessor = isAdd ? definition.AddMethod : definition.RemoveMethod;
			var member = assignmentExpression.Left as MemberReferenceExpression;
			var target = member != null ? member.Target.Detach() : new ThisReferenceExpression();
			assignmentExpression.ReplaceWith(target.Invoke(accessor.Name, handler.Detach()).WithAnnotation(accessor));
			return null;
		}

		static MethodDeclaration MethodFor(CustomEventDeclaration eventDeclaration, Accessor accessor)
		{
			var definition = accessor.Annotation<MethodDefinition>();
			var value = new ParameterDeclaration(eventDeclaration.ReturnType.Clone(), "value");
			if (definition != null)
				value.AddAnnotation(definition.Parameters.Single());
			return new MethodDeclaration
			{
				Modifiers = eventDeclaration.Modifiers,
				// Without a definition the name follows the compiler's add_X/remove_X convention.
				Name = definition != null ? definition.Name : (accessor.Role == CustomEventDeclaration.AddAccessorRole ? "add_" : "remove_") + eventDeclaration.Name,
				ReturnType = new PrimitiveType("void"),
				Parameters = { value },
				Body = accessor.Body.Detach()
			}.WithAnnotations(accessor);
		}
	}
}
