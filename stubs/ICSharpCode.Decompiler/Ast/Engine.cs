// Part of the stand-in for the old decompiler API (see AstBuilder.cs): runs ICSharpCode.Decompiler 11 on the
// module that Cecil read, and maps 11's entities and types back to Cecil definitions and references.
extern alias ILSpy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using IL = ILSpy::ICSharpCode.Decompiler;
using Metadata = ILSpy::ICSharpCode.Decompiler.Metadata;
using Syntax = ILSpy::ICSharpCode.Decompiler.CSharp.Syntax;
using TS = ILSpy::ICSharpCode.Decompiler.TypeSystem;

namespace ICSharpCode.Decompiler.Ast
{
	sealed class Engine : Metadata.IAssemblyResolver
	{
		static readonly ConditionalWeakTable<ModuleDefinition, Engine> engines = new ConditionalWeakTable<ModuleDefinition, Engine>();

		public static Engine For(ModuleDefinition module)
		{
			return engines.GetValue(module, m => new Engine(m));
		}

		readonly ModuleDefinition module;
		readonly Dictionary<string, ModuleDefinition> modules = new Dictionary<string, ModuleDefinition>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, Metadata.PEFile> files = new Dictionary<string, Metadata.PEFile>(StringComparer.OrdinalIgnoreCase);
		TS.DecompilerTypeSystem typeSystem;

		Engine(ModuleDefinition module)
		{
			this.module = module;
			modules[Path.GetFullPath(module.FullyQualifiedName)] = module;
		}

		IL.CSharp.CSharpDecompiler NewDecompiler(DecompilerSettings old)
		{
			var settings = new IL.DecompilerSettings(IL.CSharp.LanguageVersion.CSharp3)
			{
				AnonymousMethods = old.AnonymousMethods,
				AutomaticProperties = old.AutomaticProperties,
				YieldReturn = old.YieldReturn,
				ForEachStatement = old.ForEachStatement,
				UsingStatement = old.UsingStatement,
				ObjectOrCollectionInitializers = old.ObjectOrCollectionInitializers,
				SwitchStatementOnString = old.SwitchStatementOnString,
				IntroduceIncrementAndDecrement = old.IntroduceIncrementAndDecrement,
				AutomaticEvents = old.AutomaticEvents,
				// Short type names; the member's owner is always written out.
				UsingDeclarations = true,
				AlwaysQualifyMemberReferences = true,
				ExtensionMethods = false,
				// A params argument stays the array it is passed as (new object[] { ... }).
				ExpandParamsArguments = false,
				ThrowOnAssemblyResolveErrors = false,
			};
			if (typeSystem == null)
				typeSystem = new TS.DecompilerTypeSystem(Load(module.FullyQualifiedName), this, settings);
			var decompiler = new IL.CSharp.CSharpDecompiler(typeSystem, settings);
			// op_ calls stay calls: operators are recovered on the NRefactory tree (ReplaceMethodCallsWithOperators).
			foreach (var t in decompiler.AstTransforms.Where(t => t is IL.CSharp.Transforms.ReplaceMethodCallsWithOperators).ToList())
				decompiler.AstTransforms.Remove(t);
			return decompiler;
		}

		public EntityDeclaration DecompileType(TypeDefinition type, DecompilerSettings settings)
		{
			var tree = NewDecompiler(settings).DecompileTypes(new[] { MetadataTokens.TypeDefinitionHandle((int)type.MetadataToken.RID) });
			var declaration = tree.Descendants.OfType<Syntax.EntityDeclaration>().FirstOrDefault(d => IsDeclarationOf(d, type));
			if (declaration == null)
				throw new InvalidOperationException("The decompiler hides " + type.FullName);
			return Shapes.Normalize((EntityDeclaration)new Copier(this).Copy(declaration));
		}

		public BlockStatement DecompileBody(MethodDefinition method, DecompilerSettings settings)
		{
			var tree = NewDecompiler(settings).Decompile(MetadataTokens.MethodDefinitionHandle((int)method.MetadataToken.RID));
			var declaration = tree.Descendants.First(d => (d is Syntax.EntityDeclaration || d is Syntax.Accessor) && IsDeclarationOf(d, method));
			var body = (Syntax.BlockStatement)declaration.GetType().GetProperty("Body").GetValue(declaration);
			return Shapes.Normalize((BlockStatement)new Copier(this).Copy(body));
		}

		bool IsDeclarationOf(Syntax.AstNode declaration, IMemberDefinition definition)
		{
			var symbol = IL.CSharp.AnnotationExtensions.GetSymbol(declaration) as TS.IEntity;
			return symbol != null && Definition(symbol) == definition;
		}

		Metadata.PEFile Load(string path)
		{
			path = Path.GetFullPath(path);
			Metadata.PEFile file;
			if (!files.TryGetValue(path, out file))
				files[path] = file = new Metadata.PEFile(path, File.OpenRead(path), PEStreamOptions.PrefetchEntireImage);
			return file;
		}

		public Metadata.MetadataFile Resolve(Metadata.IAssemblyReference reference)
		{
			AssemblyDefinition assembly;
			try
			{
				assembly = module.AssemblyResolver.Resolve(AssemblyNameReference.Parse(reference.FullName));
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
			if (assembly == null)
				return null;
			var path = Path.GetFullPath(assembly.MainModule.FullyQualifiedName);
			if (!modules.ContainsKey(path))
				modules[path] = assembly.MainModule;
			return Load(path);
		}

		public Metadata.MetadataFile ResolveModule(Metadata.MetadataFile mainModule, string moduleName)
		{
			var path = Path.Combine(Path.GetDirectoryName(mainModule.FileName), moduleName);
			return File.Exists(path) ? Load(path) : null;
		}

		public Task<Metadata.MetadataFile> ResolveAsync(Metadata.IAssemblyReference reference)
		{
			return Task.FromResult(Resolve(reference));
		}

		public Task<Metadata.MetadataFile> ResolveModuleAsync(Metadata.MetadataFile mainModule, string moduleName)
		{
			return Task.FromResult(ResolveModule(mainModule, moduleName));
		}

		public IDisposable BeginSnapshot()
		{
			return null;
		}

		ModuleDefinition ModuleOf(TS.IEntity entity)
		{
			var file = entity.ParentModule == null ? null : entity.ParentModule.MetadataFile;
			if (file == null)
				return null;
			var path = Path.GetFullPath(file.FileName);
			ModuleDefinition result;
			if (!modules.TryGetValue(path, out result))
				modules[path] = result = ModuleDefinition.ReadModule(path, new ReaderParameters { AssemblyResolver = module.AssemblyResolver });
			return result;
		}

		/// <summary>The Cecil definition of an entity (of a specialized member: of its definition).</summary>
		public IMemberDefinition Definition(TS.IEntity entity)
		{
			var member = entity as TS.IMember;
			if (member != null)
				entity = member.MemberDefinition;
			var module = ModuleOf(entity);
			if (module == null || entity.MetadataToken.IsNil)
				return null;
			var token = MetadataTokens.GetToken(entity.MetadataToken);
			// Cecil 0.9.6 does not look up properties and events by token: they are found through their type.
			if (entity is TS.IProperty || entity is TS.IEvent)
			{
				var type = Definition(entity.DeclaringTypeDefinition) as TypeDefinition;
				if (type == null)
					return null;
				return entity is TS.IProperty
					? (IMemberDefinition)type.Properties.FirstOrDefault(p => p.MetadataToken.ToInt32() == token)
					: type.Events.FirstOrDefault(e => e.MetadataToken.ToInt32() == token);
			}
			return module.LookupToken(token) as IMemberDefinition;
		}

		public TypeReference TypeReference(TS.IType type)
		{
			if (type == null)
				return null;
			var parameterized = type as TS.ParameterizedType;
			if (parameterized != null)
			{
				var instance = new GenericInstanceType(TypeReference(parameterized.GenericType));
				foreach (var argument in parameterized.TypeArguments)
					instance.GenericArguments.Add(TypeReference(argument));
				return instance;
			}
			var array = type as TS.ArrayType;
			if (array != null)
				return new Mono.Cecil.ArrayType(TypeReference(array.ElementType), array.Dimensions);
			if (type is TS.ByReferenceType)
				return new Mono.Cecil.ByReferenceType(TypeReference(((TS.ByReferenceType)type).ElementType));
			if (type is TS.PointerType)
				return new Mono.Cecil.PointerType(TypeReference(((TS.PointerType)type).ElementType));
			var typeParameter = type as TS.ITypeParameter;
			if (typeParameter != null)
			{
				var owner = typeParameter.Owner == null ? null : Definition(typeParameter.Owner) as IGenericParameterProvider;
				return owner == null || owner.GenericParameters.Count <= typeParameter.Index ? null : owner.GenericParameters[typeParameter.Index];
			}
			if (type is TS.TupleType)
				return TypeReference(((TS.TupleType)type).UnderlyingType);
			var definition = type.GetDefinition();
			return definition == null ? null : Definition(definition) as TypeReference;
		}

		public MethodReference MethodReference(TS.IMethod method)
		{
			var definition = Definition(method) as MethodDefinition;
			if (definition == null)
				return null;
			MethodReference result = definition;
			var declaringType = TypeReference(method.DeclaringType);
			if (declaringType is GenericInstanceType)
			{
				result = new MethodReference(definition.Name, definition.ReturnType, declaringType)
				{
					HasThis = definition.HasThis,
					ExplicitThis = definition.ExplicitThis,
					CallingConvention = definition.CallingConvention,
				};
				foreach (var parameter in definition.Parameters)
					result.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
				foreach (var parameter in definition.GenericParameters)
					result.GenericParameters.Add(new GenericParameter(parameter.Name, result));
			}
			if (method.TypeArguments.Count > 0 && !method.TypeArguments.SequenceEqual(method.TypeParameters))
			{
				var instance = new GenericInstanceMethod(result);
				foreach (var argument in method.TypeArguments)
					instance.GenericArguments.Add(TypeReference(argument));
				result = instance;
			}
			return result;
		}

		public FieldReference FieldReference(TS.IField field)
		{
			var definition = Definition(field) as FieldDefinition;
			var declaringType = TypeReference(field.DeclaringType);
			if (definition == null || !(declaringType is GenericInstanceType))
				return definition;
			return new FieldReference(definition.Name, definition.FieldType, declaringType);
		}
	}
}
