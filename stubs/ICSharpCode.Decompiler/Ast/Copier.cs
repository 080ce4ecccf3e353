// Part of the stand-in for the old decompiler API (see AstBuilder.cs): copies ICSharpCode.Decompiler 11's syntax
// tree into NRefactory 5.3 nodes of the same class names and puts on them the Cecil annotations src reads.
extern alias ILSpy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using IL = ILSpy::ICSharpCode.Decompiler;
using Semantics = ILSpy::ICSharpCode.Decompiler.Semantics;
using Syntax = ILSpy::ICSharpCode.Decompiler.CSharp.Syntax;
using TS = ILSpy::ICSharpCode.Decompiler.TypeSystem;
using ParameterModifier = ICSharpCode.NRefactory.CSharp.ParameterModifier;

namespace ICSharpCode.Decompiler.Ast
{
	sealed class Copier
	{
		static readonly Assembly nrefactory = typeof(AstNode).Assembly;
		readonly Engine engine;
		readonly Dictionary<IL.IL.ILVariable, ILVariable> variables = new Dictionary<IL.IL.ILVariable, ILVariable>();

		public Copier(Engine engine)
		{
			this.engine = engine;
		}

		public AstNode Copy(Syntax.AstNode node)
		{
			// The output visitor would print parentheses twice; it adds its own.
			if (node is Syntax.ParenthesizedExpression)
				return Copy(((Syntax.ParenthesizedExpression)node).Expression);
			var type = nrefactory.GetType("ICSharpCode.NRefactory.CSharp." + node.GetType().Name);
			if (type == null)
				throw new NotSupportedException("No NRefactory node for " + node.GetType().Name + ": " + node);
			var copy = (AstNode)New(type);
			foreach (var property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (property.DeclaringType == typeof(Syntax.AstNode) || property.GetIndexParameters().Length > 0
					|| property.PropertyType == typeof(Syntax.Identifier))
					continue;
				var target = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == property.Name);
				if (target == null)
					continue;
				var value = property.GetValue(node);
				if (property.PropertyType.Name.StartsWith("AstNodeCollection"))
				{
					var collection = target.GetValue(copy);
					var add = collection.GetType().GetMethod("Add", new[] { collection.GetType().GetGenericArguments()[0] });
					foreach (Syntax.AstNode child in (IEnumerable<Syntax.AstNode>)value)
						if (!(child is Syntax.Comment))
							add.Invoke(collection, new object[] { Copy(child) });
				}
				else if (!property.CanWrite || !target.CanWrite)
					continue;
				else if (value is Syntax.AstNode)
					Set(target, copy, Copy((Syntax.AstNode)value));
				else if (value is Enum)
					Set(target, copy, ConvertEnum(value, target.PropertyType));
				else if (value == null || target.PropertyType.IsInstanceOfType(value))
					Set(target, copy, value);
			}
			var parameter = node as Syntax.ParameterDeclaration;
			if (parameter != null)
				((ParameterDeclaration)copy).ParameterModifier = parameter.HasThisModifier ? ParameterModifier.This
					: parameter.IsParams ? ParameterModifier.Params
					: parameter.ParameterModifier == TS.ReferenceKind.Out ? ParameterModifier.Out
					: parameter.ParameterModifier == TS.ReferenceKind.None ? ParameterModifier.None : ParameterModifier.Ref;
			Annotate(node, copy);
			return OperatorCall(node, copy);
		}

		/// <summary>User-defined operators and conversions stay calls of their op_ methods, as the old decompiler wrote them.</summary>
		AstNode OperatorCall(Syntax.AstNode node, AstNode copy)
		{
			var result = node.Annotation<Semantics.ResolveResult>();
			var operatorResult = result as Semantics.OperatorResolveResult;
			var implicitConversion = node.Annotation<IL.CSharp.ImplicitConversionAnnotation>();
			var conversionResult = implicitConversion != null ? implicitConversion.ConversionResolveResult : result as Semantics.ConversionResolveResult;
			var method = operatorResult != null ? operatorResult.UserDefinedOperatorMethod
				: conversionResult != null && conversionResult.Conversion.IsUserDefined ? conversionResult.Conversion.Method : null;
			var methodGroup = result as Semantics.MethodGroupResolveResult;
			if (methodGroup != null && node.Annotation<IL.IL.NewObj>() != null && copy is Expression)
				return DelegateCreation(node, (Expression)copy, methodGroup.MethodName);
			if (method == null || !(copy is Expression))
				return copy;
			IEnumerable<Expression> arguments;
			if (copy is BinaryOperatorExpression)
				arguments = new[] { ((BinaryOperatorExpression)copy).Left, ((BinaryOperatorExpression)copy).Right };
			else if (copy is UnaryOperatorExpression)
				arguments = new[] { ((UnaryOperatorExpression)copy).Expression };
			else if (copy is CastExpression)
				arguments = new[] { ((CastExpression)copy).Expression };
			else if (conversionResult != null && !(node is Syntax.CastExpression))
			{
				// An implicit conversion has no node of its own: the converted expression is wrapped.
				var converted = new InvocationExpression(OperatorTarget(method), (Expression)copy);
				converted.AddAnnotation(FromIL<MethodReference>(node, m => m.Name == method.Name) ?? engine.MethodReference(method));
				converted.AddAnnotation(new TypeInformation(engine.TypeReference(method.ReturnType)));
				return converted;
			}
			else
				return copy;
			var list = arguments.ToList();
			foreach (var argument in list)
				argument.Remove();
			var invocation = new InvocationExpression(OperatorTarget(method), list);
			invocation.AddAnnotation(FromIL<MethodReference>(node, m => m.Name == method.Name) ?? engine.MethodReference(method));
			foreach (var annotation in copy.Annotations.OfType<TypeInformation>())
				invocation.AddAnnotation(annotation);
			return invocation;
		}

		/// <summary>A method group converted to a delegate is written new D(method), as the old decompiler did.</summary>
		Expression DelegateCreation(Syntax.AstNode node, Expression methodGroup, string methodName)
		{
			var constructor = FromIL<MethodReference>(node, m => m.Name == ".ctor");
			var method = FromIL<MethodReference>(node, m => m.Name == methodName, true);
			if (constructor == null || method == null)
				return methodGroup;
			methodGroup.AddAnnotation(method);
			var creation = new ObjectCreateExpression(Shapes.AstTypeFor(constructor.DeclaringType), methodGroup);
			creation.AddAnnotation(constructor);
			creation.AddAnnotation(new TypeInformation(constructor.DeclaringType));
			return creation;
		}

		Expression OperatorTarget(TS.IMethod method)
		{
			return new TypeReferenceExpression(Shapes.AstTypeFor(engine.TypeReference(method.DeclaringType))).Member(method.Name);
		}

		static object New(Type type)
		{
			// A few nodes (PrimitiveExpression, ...) have only constructors with arguments: they are set after.
			var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.OrderBy(c => c.GetParameters().Length).First();
			return constructor.Invoke(constructor.GetParameters()
				.Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
		}

		static void Set(PropertyInfo property, AstNode node, object value)
		{
			try
			{
				property.SetValue(node, value);
			}
			catch (TargetInvocationException e) when (e.InnerException is NotSupportedException)
			{
				// IndexerDeclaration.Name, OperatorDeclaration.Name: fixed by the node kind.
			}
		}

		static object ConvertEnum(object value, Type to)
		{
			if (!to.IsEnum)
				return null;
			if (!to.IsDefined(typeof(FlagsAttribute), false))
			{
				object result;
				return Enum.TryParse(to, value.ToString(), out result) ? result : Enum.ToObject(to, 0);
			}
			long flags = 0;
			foreach (var name in Enum.GetNames(value.GetType()))
			{
				var flag = (Enum)Enum.Parse(value.GetType(), name);
				if (Convert.ToInt64(flag) != 0 && ((Enum)value).HasFlag(flag) && Enum.IsDefined(to, name))
					flags |= Convert.ToInt64(Enum.Parse(to, name));
			}
			return Enum.ToObject(to, flags);
		}

		void Annotate(Syntax.AstNode node, AstNode copy)
		{
			var result = node.Annotation<Semantics.ResolveResult>();
			var symbol = IL.CSharp.AnnotationExtensions.GetSymbol(node);
			if (copy is EntityDeclaration || copy is Accessor)
			{
				var definition = symbol is TS.IEntity ? engine.Definition((TS.IEntity)symbol) : null;
				if (definition != null)
					copy.AddAnnotation(definition);
				var method = definition as MethodDefinition;
				var property = definition as PropertyDefinition;
				var parameters = method != null ? method.Parameters : property != null ? property.Parameters : null;
				if (parameters != null)
				{
					var i = 0;
					foreach (var declaration in copy.Children.OfType<ParameterDeclaration>())
						if (i < parameters.Count && declaration.Annotation<ParameterDefinition>() == null)
							declaration.AddAnnotation(parameters[i++]);
				}
				AnnotateAccessors(copy, property, definition as EventDefinition);
				return;
			}
			var variable = node.Annotation<IL.IL.ILVariable>() ?? (result is Semantics.ILVariableResolveResult ? ((Semantics.ILVariableResolveResult)result).Variable : null);
			if (variable != null && (copy is IdentifierExpression || copy is VariableInitializer || copy is CatchClause || copy is ParameterDeclaration))
			{
				var converted = Variable(variable);
				copy.AddAnnotation(converted);
				if (copy is ParameterDeclaration && converted.OriginalParameter != null)
					copy.AddAnnotation(converted.OriginalParameter);
			}
			if (copy is Expression && result != null && !(result is Semantics.TypeResolveResult))
			{
				var type = engine.TypeReference(result.Type);
				if (type != null)
					copy.AddAnnotation(new TypeInformation(type));
			}
			if (copy is AstType && result != null)
			{
				// As the old decompiler did, a generic instance's node carries the generic type (its arguments are child nodes).
				var type = engine.TypeReference(result.Type);
				var instance = type as GenericInstanceType;
				if (instance != null)
				{
					type = instance.ElementType;
					// A nested type of a generic type, which 11 writes by its short name inside the outer
					// type, has the outer type's arguments too (Outer`1/Inner`1 takes two).
					var simpleType = copy as SimpleType;
					if (simpleType != null && simpleType.TypeArguments.Count < instance.GenericArguments.Count)
					{
						var own = simpleType.TypeArguments.ToList();
						foreach (var argument in own)
							argument.Remove();
						foreach (var argument in instance.GenericArguments.Take(instance.GenericArguments.Count - own.Count))
							simpleType.TypeArguments.Add(Shapes.AstTypeFor(argument));
						simpleType.TypeArguments.AddRange(own);
					}
				}
				if (type != null)
					copy.AddAnnotation(type);
			}
			var member = result is Semantics.MemberResolveResult ? ((Semantics.MemberResolveResult)result).Member : null;
			if (member != null && (copy is InvocationExpression || copy is ObjectCreateExpression || copy is ConstructorInitializer || copy is MemberReferenceExpression || copy is IdentifierExpression || copy is IndexerExpression))
				AnnotateMember(node, copy, member);
			if (copy is Statement && !(copy is BlockStatement))
			{
				var ranges = node.DescendantsAndSelf
					.Where(n => n == node || !(n is Syntax.Statement))
					.SelectMany(n => n.Annotations.OfType<IL.IL.ILInstruction>())
					.SelectMany(i => i.ILRanges)
					.Where(r => !r.IsEmpty)
					.Select(r => new ILRange { From = r.Start, To = r.End })
					.ToList();
				if (ranges.Count > 0)
					copy.AddAnnotation(ranges);
			}
		}

		static void AnnotateAccessors(AstNode copy, PropertyDefinition property, EventDefinition @event)
		{
			foreach (var accessor in copy.Children.OfType<Accessor>())
			{
				if (accessor.Annotation<MethodDefinition>() != null)
					continue;
				var role = accessor.Role;
				var method = property != null
					? (role == PropertyDeclaration.GetterRole ? property.GetMethod : role == PropertyDeclaration.SetterRole ? property.SetMethod : null)
					: @event != null ? (role == CustomEventDeclaration.AddAccessorRole ? @event.AddMethod : role == CustomEventDeclaration.RemoveAccessorRole ? @event.RemoveMethod : null) : null;
				if (method != null)
					accessor.AddAnnotation(method);
			}
		}

		void AnnotateMember(Syntax.AstNode node, AstNode copy, TS.IMember member)
		{
			var method = member as TS.IMethod;
			if (method != null)
			{
				copy.AddAnnotation(FromIL<MethodReference>(node, m => m.Name == method.Name) ?? engine.MethodReference(method));
				return;
			}
			var field = member as TS.IField;
			if (field != null)
			{
				copy.AddAnnotation(FromIL<FieldReference>(node, f => f.Name == field.Name) ?? engine.FieldReference(field));
				return;
			}
			var definition = engine.Definition(member);
			if (definition != null)
				copy.AddAnnotation(definition);
			var property = definition as PropertyDefinition;
			if (property != null)
			{
				var accessor = FromIL<MethodReference>(node, m => (property.GetMethod != null && m.Name == property.GetMethod.Name) || (property.SetMethod != null && m.Name == property.SetMethod.Name))
					?? (MethodReference)property.GetMethod ?? property.SetMethod;
				copy.AddAnnotation(accessor);
			}
		}

		/// <summary>The operand of the IL instruction that the node was decompiled from.</summary>
		T FromIL<T>(Syntax.AstNode node, Func<T, bool> predicate, bool withArguments = false) where T : class
		{
			var annotations = node.Annotations.OfType<IL.IL.ILInstruction>();
			foreach (var instruction in withArguments ? annotations.SelectMany(i => i.Descendants) : annotations)
			{
				var function = instruction.Ancestors.OfType<IL.IL.ILFunction>().FirstOrDefault();
				var method = function == null || function.Method == null ? null : engine.Definition(function.Method) as MethodDefinition;
				if (method == null || !method.HasBody)
					continue;
				foreach (var range in instruction.ILRanges)
					foreach (var il in method.Body.Instructions)
						if (il.Offset >= range.Start && il.Offset < range.End && il.Operand is T && predicate((T)il.Operand))
							return (T)il.Operand;
			}
			return null;
		}

		ILVariable Variable(IL.IL.ILVariable variable)
		{
			ILVariable result;
			if (variables.TryGetValue(variable, out result))
				return result;
			result = new ILVariable { Name = variable.Name, Type = engine.TypeReference(variable.Type), IsGenerated = variable.HasGeneratedName };
			var method = variable.Function == null || variable.Function.Method == null ? null : engine.Definition(variable.Function.Method) as MethodDefinition;
			if (method != null && variable.Index.HasValue)
			{
				var index = variable.Index.Value;
				if (variable.Kind == IL.IL.VariableKind.Parameter && index >= 0 && index < method.Parameters.Count)
					result.OriginalParameter = method.Parameters[index];
				else if (variable.Kind != IL.IL.VariableKind.Parameter && method.HasBody && index >= 0 && index < method.Body.Variables.Count)
					result.OriginalVariable = method.Body.Variables[index];
			}
			return variables[variable] = result;
		}
	}
}
