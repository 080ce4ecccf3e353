/*
 * Keeps each slot of a target-language object literal as a NamedArgumentExpression child under
 * SlotRole, its name the key and its expression the value. A visitor that implements its Visitor
 * interface gets VisitObjectLiteralExpression; other visitors are handled by the base class.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// An object literal of the target language: {"name" : value, ...}, one slot a key.
	/// </summary>
	public class ObjectLiteralExpression : EcmaScriptExpression
	{
		/// <summary>
		/// A role of its own, so the slots are told apart from any other children and matched as
		/// one collection in DoMatch.
		/// </summary>
		public static readonly Role<NamedArgumentExpression> SlotRole = new Role<NamedArgumentExpression>("Slot");

		public interface Visitor
		{
			void VisitObjectLiteralExpression(ObjectLiteralExpression objectLiteralExpression);
		}

		public ObjectLiteralExpression(IEnumerable<NamedArgumentExpression> slots)
		{
			Slots.AddRange(slots);
		}

		public AstNodeCollection<NamedArgumentExpression> Slots
		{
			get { return GetChildrenByRole(SlotRole); }
		}

		protected override Role ChildRole
		{
			get { return SlotRole; }
		}

		protected override bool AcceptOwnVisitor(object visitor)
		{
			var own = visitor as Visitor;
			if (own != null)
				own.VisitObjectLiteralExpression(this);
			return own != null;
		}
	}
}
