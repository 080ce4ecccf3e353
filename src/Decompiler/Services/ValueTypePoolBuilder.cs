using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Gives a struct a pool of instances for values that do not outlive the current frame: a ring
	/// of PoolSize instances, built on first use, handed out in turn and reset to the default value
	/// each time. An instance is handed out again after PoolSize others, so a pooled value must be
	/// dropped before then. All members are in the cil2as namespace, which also keeps the creations
	/// inside them from being pooled themselves.
	/// </summary>
	class ValueTypePoolBuilder
	{
		private const int PoolSize = 256;
		private const string FromPoolMethodName = "FromPool";
		private const string CopyFromPoolMethodName = "CopyFromPool";
		private const string PoolFieldName = "Pool";
		private const string DefaultValueFieldName = "PoolDefaultValue";
		private const string NextFieldName = "PoolNext";
		private const string InstanceVariableName = "instance";
		private const string IndexVariableName = "i";

		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public ValueTypePoolBuilder(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		/// <summary>
		/// Structs that are not generic: one static pool cannot serve several instantiations.
		/// </summary>
		public static bool IsPoolableStruct(TypeReference type)
		{
			if (type == null || !type.IsValueType || type.IsGenericInstance || type.HasGenericParameters || !type.IsStruct() || TypeMapper.IsBuiltin(type))
				return false;
			var definition = type.Resolve();
			return definition != null && !definition.IsEnum && !definition.HasGenericParameters;
		}

		public void IntroduceValueTypePool(TypeDeclaration typeDeclaration)
		{
			var members = typeDeclaration.Members;
			members.Add(FieldFor(typeDeclaration, PoolFieldName, Modifiers.Static));
			members.Add(FieldFor(typeDeclaration, DefaultValueFieldName, Modifiers.Static));
			members.Add(FieldFor(typeDeclaration, NextFieldName, Modifiers.None));
			members.Add(FromPoolMethodFor(typeDeclaration));
			members.Add(CopyFromPoolMethodFor(typeDeclaration));
		}

		public Expression InstanceFromPoolMethodFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type).Member(FromPoolMethodName).InCil2AsNamespace();
		}

		private static FieldDeclaration FieldFor(TypeDeclaration typeDeclaration, string name, Modifiers modifiers)
		{
			var field = new FieldDeclaration
			{
				ReturnType = typeDeclaration.Reference(),
				Modifiers = Modifiers.Public | modifiers,
				Variables = {new VariableInitializer(name)},
			};
			return field.InCil2AsNamespace();
		}

		/// <summary>
		/// static function FromPool(): T
		/// {
		///     if (Pool == null)
		///     {
		///         PoolDefaultValue = new T();
		///         Pool = new T();
		///         var instance: T = Pool;
		///         for (var i: int = 1; i &lt; PoolSize; i++)
		///         {
		///             instance.PoolNext = new T();
		///             instance = instance.PoolNext;
		///         }
		///         instance.PoolNext = Pool;
		///     }
		///     Pool = Pool.PoolNext;
		///     return Pool.Assign(PoolDefaultValue);
		/// }
		/// </summary>
		private MethodDeclaration FromPoolMethodFor(TypeDeclaration typeDeclaration)
		{
			var instance = InstanceVariableName.ToIdentifier();
			var index = IndexVariableName.ToIdentifier();
			var buildRing = new BlockStatement
			{
				Cil2AsIdentifier(DefaultValueFieldName).Assign(PreserveValueTypeSemantics.NewInstanceOf(typeDeclaration)).ToStatement(),
				Cil2AsIdentifier(PoolFieldName).Assign(PreserveValueTypeSemantics.NewInstanceOf(typeDeclaration)).ToStatement(),
				new VariableDeclarationStatement(typeDeclaration.Reference(), InstanceVariableName, Cil2AsIdentifier(PoolFieldName)),
				new ForStatement
				{
					Initializers = {new VariableDeclarationStatement(_primitiveTypeBuilder.Int(), IndexVariableName, 1.ToExpression())},
					Condition = index.LessThan(PoolSize.ToExpression()),
					Iterators = {index.Clone().PostIncrement().ToStatement()},
					EmbeddedStatement = new BlockStatement
					{
						Next(instance.Clone()).Assign(PreserveValueTypeSemantics.NewInstanceOf(typeDeclaration)).ToStatement(),
						instance.Clone().Assign(Next(instance.Clone())).ToStatement(),
					},
				},
				Next(instance.Clone()).Assign(Cil2AsIdentifier(PoolFieldName)).ToStatement(),
			};

			var method = new MethodDeclaration
			{
				Name = FromPoolMethodName,
				ReturnType = typeDeclaration.Reference(),
				Modifiers = Modifiers.Public | Modifiers.Static,
				Body = new BlockStatement
				{
					new IfElseStatement(Cil2AsIdentifier(PoolFieldName).Equal(new NullReferenceExpression()), buildRing),
					Cil2AsIdentifier(PoolFieldName).Assign(Next(Cil2AsIdentifier(PoolFieldName))).ToStatement(),
					PreserveValueTypeSemantics.Assign(Cil2AsIdentifier(PoolFieldName), Cil2AsIdentifier(DefaultValueFieldName)).Return(),
				},
			};
			return method.InCil2AsNamespace();
		}

		/// <summary>
		/// function CopyFromPool(): T { return FromPool().Assign(this); }
		/// </summary>
		private static MethodDeclaration CopyFromPoolMethodFor(TypeDeclaration typeDeclaration)
		{
			var method = new MethodDeclaration
			{
				Name = CopyFromPoolMethodName,
				ReturnType = typeDeclaration.Reference(),
				Modifiers = Modifiers.Public,
				Body = new BlockStatement
				{
					PreserveValueTypeSemantics.Assign(Cil2AsIdentifier(FromPoolMethodName).Invoke(), new ThisReferenceExpression()).Return(),
				},
			};
			return method.InCil2AsNamespace();
		}

		private static Expression Cil2AsIdentifier(string name)
		{
			return name.ToIdentifier().InCil2AsNamespace();
		}

		private static Expression Next(Expression instance)
		{
			return instance.Member(NextFieldName).InCil2AsNamespace();
		}
	}
}
