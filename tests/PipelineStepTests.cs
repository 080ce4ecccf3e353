/*
 * Each test converts a few sample types with --types and checks the ActionScript left by one
 * pipeline step. Some tests disable other transforms so that the step sees the construct
 * unchanged. The steps covered are enums as classes, property and event accessors,
 * anonymous-method types, generic static fields, struct copies, static classes, type mappings,
 * string indexing and integer division.
 */
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// One conversion a pipeline step, on the sample types that have what the step rewrites
	/// (tests/Samples/Shapes.cs, tests/Samples/Steps.cs).
	/// </summary>
	public class PipelineStepTests
	{
		[Fact]
		public void EraseEnumsMakesEnumsClassesComparedByTheirValue()
		{
			// Lamp is converted together with Color so that a comparison of enum values can be
			// checked where the enum is used.
			var conversion = Conversion.OfSamples("--types:Samples.Steps.Lamp,Samples.Shapes.Color");

			var color = conversion.File("Samples/Shapes/Color.as");
			Assert.Contains("public class Color extends CLIObject {", color);
			Assert.Contains("public static var Blue: Color = new Color(4);", color);
			Assert.Contains("public static function ValueOf(value: int): Color {", color);
			Assert.Contains("return new Color(value);", color);
			// Enum values are compared through their value field, not as objects.
			Assert.Contains("return this.Lamp$Tint$.value == Color.Red.value;", conversion.File("Samples/Steps/Lamp.as"));
		}

		[Fact]
		public void ConvertPropertyAccessorsWritesGetAndSetFunctions()
		{
			var conversion = Conversion.OfSamples("--types:Samples.Steps.Lamp,Samples.Shapes.Counter,Samples.Shapes.Shape");

			var counter = conversion.File("Samples/Shapes/Counter.as");
			Assert.Contains("public function get Counter_Count(): int {", counter);
			Assert.Contains("public function set Counter_Count_Int32(value: int): void {", counter);
			Assert.Contains("public static function get Shape_Created(): int {", conversion.File("Samples/Shapes/Shape.as"));
			var lamp = conversion.File("Samples/Steps/Lamp.as");
			// Outside the declaring type, a property read and a property write print as the get
			// and set accessor names; the setter's name carries its parameter type.
			Assert.Contains("counter.Counter_Count_Int32 = counter.Counter_Count * 2;", lamp);
			Assert.Contains("public function Lamp_get_Item_Int32(index: int): int {", lamp);
			// An indexer is not turned into get and set functions; a compound assignment on it
			// calls the getter inside the setter's argument.
			Assert.Contains("this.Lamp_set_Item_Int32_Int32(index + 1, this.Lamp_get_Item_Int32(index) + value);", lamp);
		}

		[Fact]
		public void EraseEventsCallsTheAddAndRemoveMethodsOverTheDeclaredBackingField()
		{
			var conversion = Conversion.OfSamples("--types:Samples.Steps.Lamp,Samples.Steps.ISwitch,Samples.Shapes.Counter");

			var counter = conversion.File("Samples/Shapes/Counter.as");
			// The compiler-generated backing field stays declared for the accessors that use it.
			Assert.Contains("public var Counter$OnChanged$: Function = null;", counter);
			Assert.Contains("public function Counter_add_OnChanged_Changed(value: Function): void {", counter);
			// The add accessor updates the backing field through Interlocked's compare-exchange,
			// reached as a generic method with a ref parameter.
			Assert.Contains("changed = Interlocked.Interlocked_CompareExchange$1_TRef_T_T(this.Counter$OnChanged$,", counter);
			Assert.Contains("public function Counter_remove_OnChanged_Changed(value: Function): void {", counter);
			var lamp = conversion.File("Samples/Steps/Lamp.as");
			Assert.Contains("counter.Counter_add_OnChanged_Changed(handler);", lamp);
			Assert.Contains("counter.Counter_remove_OnChanged_Changed(handler);", lamp);
			// An interface event keeps only the accessor signature, with no body.
			Assert.Contains("function ISwitch_add_Switched_Changed(value: Function): void;", conversion.File("Samples/Steps/ISwitch.as"));
		}

		[Fact]
		public void TypeAnonymousMethodsWritesFunctionsReturningWhatTheirDelegateReturns()
		{
			var algorithms = Conversion.OfSamples("--types:Samples.Shapes.Algorithms").File("Samples/Shapes/Algorithms.as");

			// Predicate<int> returns bool.
			Assert.Contains("Algorithms_Filter$1_List$1_Predicate$1(numbers, (function(n: int): Boolean {", algorithms);
		}

		[Fact]
		public void EraseStaticFieldsOfGenericTypeDefinitionsKeepsAValueForEachInstantiation()
		{
			// With EraseCompoundAssignmentOperators off, the step meets hits += n itself.
			var cache = Conversion.OfSamples("--types:Samples.Shapes.Cache`1", "--disable-transforms:EraseCompoundAssignmentOperators").File("Samples/Shapes/Cache$1.as");

			// The field is a TypeLocalVariable keyed by the constructed type, so each
			// instantiation keeps its own count; n is added to the value read under the same key.
			Assert.Contains("Cache$1$hits$.SetValueFor(Type.ForClass(Cache$1).MakeGenericType($$genericInstanceType.GetGenericArgument(T)), "
				+ "Cache$1$hits$.ValueFor(Type.ForClass(Cache$1).MakeGenericType($$genericInstanceType.GetGenericArgument(T))) + n);", cache);
		}

		[Fact]
		public void MoveFieldInitializersToActionScriptConstructorLeavesStaticFieldsTheirInitializers()
		{
			var cache = Conversion.OfSamples("--types:Samples.Shapes.Cache`1").File("Samples/Shapes/Cache$1.as");

			// Unlike instance fields, the static field keeps its initializer on its declaration,
			// here new TypeLocalVariable(null).
			Assert.Contains("public static var Cache$1$hits$: TypeLocalVariable = new TypeLocalVariable(null);", cache);
		}

		[Fact]
		public void IntroduceMethodsInvocationsForGenericStaticPropertiesCallsTheAccessorsWithTheType()
		{
			var lamp = Conversion.OfSamples("--types:Samples.Steps.Lamp").File("Samples/Steps/Lamp.as");

			// A generic static property is read and written through accessor calls on the
			// instantiated class, with the constructed type appended; the second check copies the
			// string instantiation's count into the int one.
			var hitsOfString = "Cache$1.<String>.Cache$1_Hits_Get(Type.ForClass(Cache$1).MakeGenericType(Type.ForClass(String)))";
			Assert.Contains("this.Lamp$Seen$ = " + hitsOfString + ";", lamp);
			Assert.Contains("Cache$1.<int>.Cache$1_Hits_Int32_Set(" + hitsOfString + ", Type.ForClass(Cache$1).MakeGenericType(Type.ForClass(int)));", lamp);
		}

		[Fact]
		public void UniquifyLocalVariablesRenamesLocalsNamedAlikeInOneMember()
		{
			var lamp = Conversion.OfSamples("--types:Samples.Steps.Lamp").File("Samples/Steps/Lamp.as");

			// A local of each of two anonymous methods.
			Assert.Contains("var num: int = n * 2;", lamp);
			// The second local named num in Lamp gets the suffix 1, and its uses are renamed with
			// it.
			Assert.Contains("var num1: int = n * 3;", lamp);
			Assert.Contains("return num1 > 3;", lamp);
		}

		[Fact]
		public void ConvertStructsMakesStructsClassesThatCopyThemselves()
		{
			var point = Conversion.OfSamples("--types:Samples.Shapes.Point").File("Samples/Shapes/Point.as");

			Assert.Contains("public class Point extends CLIObject implements IMarshallable {", point);
			// The struct copies itself with cil2as_Copy and overrides Object.Equals.
			Assert.Contains("var result: Point = this.cil2as_Copy();", point);
			Assert.Contains("override public function Object_Equals_Object(other: Object): Boolean {", point);
		}

		[Fact]
		public void ConvertStaticClassesMakesThemFinalWithStaticMembers()
		{
			var algorithms = Conversion.OfSamples("--types:Samples.Shapes.Algorithms").File("Samples/Shapes/Algorithms.as");

			Assert.Contains("public final class Algorithms extends CLIObject {", algorithms);
			// An int[] parameter is typed as CLIObjectArray, and the method name carries
			// Int32Array.
			Assert.Contains("public static function Algorithms_Sum_Int32Array(values: CLIObjectArray): int {", algorithms);
		}

		[Fact]
		public void ApplyTypeMappingsWritesTheActionScriptTypes()
		{
			var lamp = Conversion.OfSamples("--types:Samples.Steps.Lamp").File("Samples/Steps/Lamp.as");

			// System.Array, long, char and double; bool.
			Assert.Contains("Lamp_Measure_CLIArray_Int64_Char(values: CLIArray, size: Number, unit: int): Number {", lamp);
			Assert.Contains("public function Lamp_IsRed(): Boolean {", lamp);
		}

		[Fact]
		public void ReplaceStringIndexerReadsCharacterCodesAlsoInsideOtherIndexers()
		{
			var lamp = Conversion.OfSamples("--types:Samples.Steps.Lamp").File("Samples/Steps/Lamp.as");

			// The inner string index reads a character code as uint, and that code then indexes
			// the outer array through its elements.
			Assert.Contains("return codes.elements[text.charCodeAt(0) as uint] as int;", lamp);
		}

		[Fact]
		public void PreserveIntegerMathSemanticsTruncatesQuotientsTowardZero()
		{
			var lamp = Conversion.OfSamples("--types:Samples.Steps.Lamp").File("Samples/Steps/Lamp.as");

			// A negative 64-bit quotient is rounded up; each int division in a chain is truncated.
			Assert.Contains("return (function($q: Number): Number {\n\t\t\t\treturn $q < 0 ? Math.ceil($q) : Math.floor($q);\n\t\t\t}\n\t\t\t)(total / parts);", lamp);
			// Each int division is truncated with int(), so for count 7 and size 2 the result is
			// int(int(3.5) / 3) = int(3 / 3) = 1.
			Assert.Contains("return int(int(count / size) / 3);", lamp);
		}
	}
}
