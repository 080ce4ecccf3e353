/*
 * Each test converts a few Samples.ValueTypes types and searches the generated text. The expected
 * strings follow from how Calls.Caller, Vec, Cell, Named and Animal's subclasses are written.
 */
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The analyses behind struct copies, value type pools, default values, interface forwarders and
	/// override names, on the types of Samples.ValueTypes.
	/// </summary>
	public class ValueTypeTests
	{
		[Fact]
		public void StructArgumentsAreCopiedOnlyWhenTheCalleeModifiesOrKeepsThem()
		{
			var calls = Conversion.OfSamples("--types:Samples.ValueTypes.Calls").File("Samples/ValueTypes/Calls.as");

			// Modify writes a field and Reset calls Clear, so both get a pooled copy. Total and
			// Read only read, so v is passed as it is.
			Assert.Contains("Calls_Modify_Vec(v.cil2as_CopyFromPool());", calls);
			Assert.Contains("Calls_Reset_Vec(v.cil2as_CopyFromPool());", calls);
			Assert.Contains("Calls_Total_Vec(v);", calls);
			Assert.Contains("return Calls_Read_Vec(v) + ", calls);
			// Passing v to generic Same and boxing it into O both take a full copy rather than a
			// pooled one. Same also receives its type argument as Type.ForClass(Vec).
			Assert.Contains("Calls_Same$1_T(v.cil2as_Copy(), Type.ForClass(Vec))", calls);
			Assert.Contains("this.Calls$O$ = v.cil2as_Copy();", calls);
		}

		[Fact]
		public void StructsBuiltForShortLivedUsesComeFromThePool()
		{
			var conversion = Conversion.OfSamples("--types:Samples.ValueTypes.Calls,Samples.ValueTypes.Vec");

			var calls = conversion.File("Samples/ValueTypes/Calls.as");
			// A temporary built only to pass to Read comes from the pool, and so does the value
			// assigned into Kept. The Vec that Make returns is allocated with new.
			Assert.Contains("Calls_Read_Vec(Vec.cil2as_FromPool().Constructor_Int32_Int32(1, 2))", calls);
			Assert.Contains("this.Calls$Kept$.cil2as_Assign(Vec.cil2as_FromPool().Constructor_Int32_Int32(3, 4));", calls);
			Assert.Contains("return new Vec().Constructor_Int32_Int32(5, 6);", calls);
			// A kept constructor's arguments stay with the creation.
			Assert.Contains("Calls_Width_Cell(new Cell(7))", calls);
			var vec = conversion.File("Samples/ValueTypes/Vec.as");
			Assert.Contains("public static function cil2as_FromPool(): Vec {", vec);
			Assert.Contains("return cil2as_Pool.cil2as_Assign(cil2as_PoolDefaultValue);", vec);
			Assert.Contains("public function cil2as_CopyFromPool(): Vec {", vec);
		}

		[Fact]
		public void FieldsStartAtTheDefaultOfTheirType()
		{
			var calls = Conversion.OfSamples("--types:Samples.ValueTypes.Calls").File("Samples/ValueTypes/Calls.as");
			// Struct fields start as a new instance, enums as DefaultValue(), numbers as 0 and
			// objects as null.
			Assert.Contains("public var Calls$V$: Vec = new Vec();", calls);
			Assert.Contains("public var Calls$K$: Kind = Kind.DefaultValue();", calls);
			Assert.Contains("public var Calls$D$: Number = 0;", calls);
			Assert.Contains("public var Calls$O$: Object = null;", calls);

			var script = Conversion.OfSamples("--javascript", "--types:Samples.ValueTypes.Calls").File("Samples/ValueTypes/Calls.js");
			Assert.Contains("Samples.ValueTypes.Calls.prototype.Calls$V$ = new Samples.ValueTypes.Vec();", script);
			Assert.Contains("Samples.ValueTypes.Calls.prototype.Calls$O$ = null;", script);
		}

		[Fact]
		public void AnInterfaceMethodImplementedByABaseClassGetsAForwarder()
		{
			var named = Conversion.OfSamples("--types:Samples.ValueTypes.Named,Samples.ValueTypes.NamedBase,Samples.ValueTypes.INamed").File("Samples/ValueTypes/Named.as");

			// Named declares no Name of its own, so INamed_Name forwards to NamedBase's method
			// through super.
			Assert.Contains("public function INamed_Name(): String {\n\t\t\treturn super.NamedBase_Name();", named);
		}

		[Fact]
		public void AnOverrideTakesTheNameOfItsBaseAndANewSlotItsOwn()
		{
			var conversion = Conversion.OfSamples("--types:Samples.ValueTypes.Dog,Samples.ValueTypes.Cat,Samples.ValueTypes.Animal");

			Assert.Contains("override public function Animal_Sound(): String {", conversion.File("Samples/ValueTypes/Dog.as"));
			var cat = conversion.File("Samples/ValueTypes/Cat.as");
			// Cat's new virtual method is named after its own type and is not an override, while
			// base.Sound still calls Animal_Sound.
			Assert.Contains("public function Cat_Sound(): String {", cat);
			Assert.DoesNotContain("override", cat);
			Assert.Contains("return this.Cat_Sound() + super.Animal_Sound();", cat);
		}
	}
}
