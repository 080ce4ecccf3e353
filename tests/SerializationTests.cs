/*
 * Tests that convert the Samples.Serialization types and check the text of the generated files for
 * read, write, remap and marshalling code. Every test builds its conversion from the same Types
 * option, so the classes that Settings and SpecialItem refer to are converted alongside them.
 */
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The engine's serialization and marshalling rules, as the conversion applies them to the
	/// types of Samples.Serialization.
	/// </summary>
	public class SerializationTests
	{
		/// <summary>
		/// Box`1 is the runtime name of the generic Box&lt;T&gt;; its output file is Box$1.as.
		/// </summary>
		const string Types = "--types:Samples.Serialization.Settings,Samples.Serialization.Item,Samples.Serialization.SpecialItem,"
			+ "Samples.Serialization.Behaviour,Samples.Serialization.Plain,Samples.Serialization.Packed,Samples.Serialization.Unpacked,Samples.Serialization.Box`1";

		[Fact]
		public void OnlyFieldsTheEngineSerializesAreReadWrittenAndRemapped()
		{
			var settings = Conversion.OfSamples(Types).File("Samples/Serialization/Settings.as");

			Assert.Contains("public class Settings extends CLIObject implements IDeserializable {", settings);
			Assert.Contains("this.Settings$Count$ = reader.ReadInt();", settings);
			// A bool is followed by Align, both when it is read and when it is written.
			Assert.Contains("this.Settings$flag$ = reader.ReadBool();\n\t\t\treader.Align();", settings);
			Assert.Contains("reader.ReadIDeserializable(this.Settings$Position$);", settings);
			Assert.Contains("this.Settings$Items$ = reader.ReadIDeserializableList(new List$1.<Item>(", settings);
			Assert.Contains("this.Settings$Target$ = reader.ReadUnityEngineObject() as Behaviour;", settings);
			// Enums are read as an int and turned back into the enum by ValueOf.
			Assert.Contains("this.Settings$Day$ = DayOfWeek.ValueOf(reader.ReadInt());", settings);
			Assert.Contains("writer.WriteBool(this.Settings$flag$);\n\t\t\twriter.Align();", settings);
			// Private without [SerializeField], [NonSerialized], static, readonly, nested arrays,
			// classes without [Serializable], abstract classes.
			foreach (var field in new[] { "hidden", "Skipped", "Shared", "Fixed", "Jagged", "Unmarked", "Piece" })
				Assert.DoesNotContain("this.Settings$" + field + "$", settings);
			// Engine objects are remapped, serializable classes remap their own, engine structs hold none.
			Assert.Contains("this.Settings$Target$ = remapper.GetNewInstanceToReplaceOldInstance(this.Settings$Target$ as Behaviour) as Behaviour;", settings);
			// Items is remapped one element at a time, indexed by a generated temporary.
			Assert.Contains("this.Settings$Items$.elements[$tmp0].RemapPPtrs(remapper);", settings);
			Assert.DoesNotContain("Settings$Position$.RemapPPtrs", settings);
		}

		[Fact]
		public void SerializableClassesAndEngineObjectsImplementIDeserializableOnceInTheirHierarchy()
		{
			var conversion = Conversion.OfSamples(Types);

			var special = conversion.File("Samples/Serialization/SpecialItem.as");
			Assert.Contains("public class SpecialItem extends Item {", special);
			// SpecialItem overrides Deserialize and reads Item's fields first through the super
			// call, so IDeserializable is declared only on the topmost serializable class.
			Assert.Contains("override public function Deserialize(reader: SerializedStateReader): void {\n\t\t\tsuper.Deserialize(reader);", special);
			Assert.Contains("this.SpecialItem$Data$ = CLIByteArray.TakeOwnership(reader.ReadByteArray());\n\t\t\treader.Align();", special);
			// A list of bytes is read element by element, as it is written.
			Assert.Contains("this.SpecialItem$Levels$ = reader.ReadList(new List$1.<int>(", special);
			// The byte list is declared as List$1.<int>, and alignment follows the whole list
			// rather than each byte.
			Assert.Contains(".List$1_Constructor(), reader.ReadByte);\n\t\t\treader.Align();", special);
			Assert.Contains("public class Item extends CLIObject implements IDeserializable {", conversion.File("Samples/Serialization/Item.as"));
			var behaviour = conversion.File("Samples/Serialization/Behaviour.as");
			Assert.Contains("implements IDeserializable", behaviour);
			Assert.Contains("reader.ReadIDeserializableArray(", behaviour);
			// A class without Serializable gets no Deserialize at all.
			Assert.DoesNotContain("Deserialize", conversion.File("Samples/Serialization/Plain.as"));
			// Generic classes are not serialized, whatever their attributes.
			Assert.DoesNotContain("Deserialize", conversion.File("Samples/Serialization/Box$1.as"));
		}

		[Fact]
		public void SequentialStructsOfSupportedFieldsAreMarshalled()
		{
			var conversion = Conversion.OfSamples(Types);

			var packed = conversion.File("Samples/Serialization/Packed.as");
			Assert.Contains("public class Packed extends CLIObject implements IMarshallable {", packed);
			// B is a float after the 4-byte int A, so it is written at offset 4 and the struct's
			// size is 8.
			Assert.Contains("UPPReplace.writeFloat(this.B, pointer + 4);", packed);
			Assert.Contains("public static const SizeOf: int = 8;", packed);
			// Unpacked holds a single long and must not implement IMarshallable.
			Assert.DoesNotContain("IMarshallable", conversion.File("Samples/Serialization/Unpacked.as"));
		}

		[Fact]
		public void ExternMethodsReleaseTheDataBlockOfTheirArgumentsBeforeReturning()
		{
			var behaviour = Conversion.OfSamples(Types).File("Samples/Serialization/Behaviour.as");

			// The data block is released after the native call and before the result is looked up
			// and returned.
			Assert.Contains("UnityNative.Behaviour_CUSTOM_Find(argsPtr);\n\t\t\tUnityNative.ReleaseStorageForDataBlock(dataPtr);\n\t\t\treturn UnityNative.marshallmap.getObjectWithId(UnityNative.r_g0);", behaviour);
		}
	}
}
