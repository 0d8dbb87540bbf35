using System.Linq;
using MELSALIO.WorkStation.Lon.DrfImporterOld.Format;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using Xunit;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Tests
{
	/// <summary>
	/// The rules that turn a kit's fields and profile members into server types, through the kit
	/// tests/kits/fld-rules (program id 80:00:0D:.. at scope 3, so its types live under Pkg).
	/// </summary>
	public class FieldRuleTests
	{
		private const string Pkg = "public.lon.types.80000d0000000000.";
		private InMemoryOperationContext ctx;

		/// <summary>
		/// Loads the kit through LonTypesImporter.Load (the only path that reads the .fmt file), imports
		/// every type as a host does, and returns the object type of that name below Pkg.
		/// </summary>
		private IObjectType Import(string name)
		{
			ctx = new InMemoryOperationContext();
			Server.ImportAll(ctx, new LonTypesImporter().Load(Kits.Folder("fld-rules"), ctx, ctx.DefaultServerPath, false));
			return Get<IObjectType>(Pkg + name);
		}

		private T Get<T>(string fullName) where T : class
		{
			return Server.Get<T>(ctx, fullName);
		}

		private static IDeclaredInstanceDeclaration Inst(IObjectType owner, string name)
		{
			return owner.DeclaredInstances.Single(i => i.Name == name);
		}

		private static object[] Values(IDeclaredInstanceDeclaration instance, params string[] properties)
		{
			return properties.Select(p => instance.GetPropertyInstanceDeclaration(p).Value).ToArray();
		}

		private IObjectType TypeOf(IDeclaredInstanceDeclaration instance)
		{
			return Get<IObjectType>(instance.TypeName);
		}

		private IPropertyDeclaration Decl(IDeclaredInstanceDeclaration instance, string property)
		{
			return (IPropertyDeclaration)TypeOf(instance).GetPropertyDeclaration(property);
		}

		/// <summary>The ranges of the property type of the instance's Value, as "min..max".</summary>
		private string[] Ranges(IDeclaredInstanceDeclaration instance)
		{
			return Get<IPropertyType>(Decl(instance, "Value").TypeName).Ranges.Select(r => r.Min + ".." + r.Max).ToArray();
		}

		[Fact]
		public void NumericLimits_AreScaledPutInOrderAndWidenedByAnUnsignedInvalidValue()
		{
			var nums = Import("nvt.UNVT_nums.UNVT_nums");

			// raw 50..-10 with A=2, B=1, C=1: 2 x 10 x (raw + 1) gives 1020..-180, swapped into order.
			var swapped = Inst(nums, "swapped");
			Assert.Equal(Pkg + "flds.SignedShort_min-180_max1020_A2_B1_C1", swapped.TypeName);
			Assert.Equal("lon.types.Integer", TypeOf(swapped).BaseTypeName);
			Assert.Equal(new object[] { "-180", "1020", "2", "1", "1" }, Values(swapped, "Minimum", "Maximum", "A", "B", "C"));
			Assert.Equal(new[] { "-180..1020" }, Ranges(swapped));

			// Unsigned 0..100 with invalid 255 widens the maximum; 100..10 (put in order) with invalid 0 the minimum.
			var high = Inst(nums, "high");
			Assert.Equal(new object[] { "0", "255", "255" }, Values(high, "Minimum", "Maximum", "Invalid"));
			Assert.Equal(new[] { "0..255", "255..255" }, Ranges(high));
			var low = Inst(nums, "low");
			Assert.Equal(new object[] { "0", "100", "0" }, Values(low, "Minimum", "Maximum", "Invalid"));
			Assert.Equal(new[] { "0..100", "0..0" }, Ranges(low));
		}

		[Fact]
		public void NegativeExponentOrMappedUnit_MakesAFloat_CarryingTheServerUnit()
		{
			var nums = Import("nvt.UNVT_nums.UNVT_nums");

			// Signed16 with B=-1, raw 500..0: a float 0..50 (put in order), limits as hex of the 32-bit float.
			var tenths = Inst(nums, "tenths");
			Assert.Equal("lon.types.Float", TypeOf(tenths).BaseTypeName);
			Assert.Equal(new object[] { "0x00000000", "0x42480000" }, Values(tenths, "Minimum", "Maximum"));
			Assert.Equal("lon.pt.nvt.Float", Get<IPropertyType>(Decl(tenths, "Value").TypeName).BaseTypeName);
			Assert.Null(Decl(tenths, "Value").Unit);

			// Unsigned16 with unit "degrees Celsius": a float whose value carries 40.1, configurable (temperature).
			var temp = Inst(nums, "temp");
			Assert.Equal(Pkg + "flds.Float_min0x00000000_max0x42C80000_u40.1", temp.TypeName);
			Assert.Equal("lon.types.Float", TypeOf(temp).BaseTypeName);
			Assert.Equal("40.1", Decl(temp, "Value").Unit.ToString());
			Assert.Equal(ConfigurabilityEnum.Configurable, Decl(temp, "Value").UnitDeclaration.Configurability);
			Assert.Equal("40.1", Decl(temp, "Maximum").Unit.ToString());

			// "percent of range" counts as "%" (33.1), fixed; an unmapped unit leaves a plain integer.
			var pct = Decl(Inst(nums, "pct"), "Value");
			Assert.Equal("33.1", pct.Unit.ToString());
			Assert.Equal(ConfigurabilityEnum.Fixed, pct.UnitDeclaration.Configurability);
			var dist = Inst(nums, "dist");
			Assert.Equal("lon.types.Integer", TypeOf(dist).BaseTypeName);
			Assert.Null(Decl(dist, "Value").Unit);
		}

		[Fact]
		public void BitfieldGaps_GetHiddenFillers()
		{
			var bits = Import("nvt.UNVT_bits.UNVT_bits");

			// b0 bits 0-1, b1 bit 5 of byte 0, b2 bit 0 of byte 1: fillers for bits 2-4 and 6-7 of byte 0.
			Assert.Equal(new[] { "b0", "noname", "b1", "noname 1", "b2" }, bits.DeclaredInstances.Take(5).Select(i => i.Name));
			string[] layout = { "ByteOffset", "Offset", "Size", "Maximum" };
			Assert.Equal(new object[] { "0", "2", "3", "7" }, Values(Inst(bits, "noname"), layout));
			Assert.Equal(new object[] { "0", "6", "2", "3" }, Values(Inst(bits, "noname 1"), layout));
			Assert.Equal(new object[] { "1", "0", "1", "1" }, Values(Inst(bits, "b2"), layout));
			Assert.Equal(0x4037, ((DeclaredInstanceDeclaration)Inst(bits, "noname")).Flags);
			Assert.Equal(0x4035, ((DeclaredInstanceDeclaration)Inst(bits, "b1")).Flags);

			// A signed bitfield keeps its negative minimum.
			Assert.Equal(new object[] { "-4", "3" }, Values(Inst(Get<IObjectType>(Pkg + "nvt.UNVT_sbits.UNVT_sbits"), "sb"), "Minimum", "Maximum"));
		}

		[Fact]
		public void DuplicateMemberNames_AreNumbered()
		{
			var dups = Import("nvt.UNVT_bits.UNVT_bits").DeclaredInstances.Skip(5).ToList();

			Assert.Equal(new[] { "dup", "dup 1", "dup 2" }, dups.Select(i => i.Name));
			Assert.Equal(new object[] { "2", "3", "4" }, dups.Select(i => Values(i, "ByteOffset")[0]));
		}

		[Fact]
		public void CharFields_AreStrings_UnlessTheFormatLineMakesThemNumeric()
		{
			// An array of four chars, no format line: one string of length 4.
			var text = Inst(Import("nvt.UNVT_text.UNVT_text"), "UNVT_text");
			Assert.Equal(Pkg + "flds.String_max4", text.TypeName);
			Assert.Equal("lon.types.String", TypeOf(text).BaseTypeName);
			Assert.Equal(new[] { "0..4" }, Ranges(text));

			// TEXT("%c %d %u",tag,code,ucode): tag stays a string, code (Char) and ucode (Uchar) become
			// 8-bit integers, and the numeric format keeps the char array raw an array.
			var coded = Get<IObjectType>(Pkg + "nvt.UNVT_coded.UNVT_coded");
			Assert.Equal(Pkg + "flds.String_max1", Inst(coded, "tag").TypeName);
			var code = Inst(coded, "code");
			Assert.Equal("lon.types.Integer", TypeOf(code).BaseTypeName);
			Assert.Equal(new object[] { "-128", "127", "8" }, Values(code, "Minimum", "Maximum", "Size"));
			Assert.Equal(new object[] { "0", "255" }, Values(Inst(coded, "ucode"), "Minimum", "Maximum"));
			Assert.Equal("lon.types.Array", Inst(coded, "raw").TypeName);

			// "%%" is an escaped percent, not a placeholder: UNVT_text's "%s %%done" has no numeric one, and in
			// TEXT("%% %c %d",code2,code) code is the second argument, not the start of code2.
			var escaped = Get<IObjectType>(Pkg + "nvt.UNVT_escaped.UNVT_escaped");
			Assert.Equal(Pkg + "flds.String_max1", Inst(escaped, "code2").TypeName);
			Assert.Equal("lon.types.Integer", TypeOf(Inst(escaped, "code")).BaseTypeName);
			// Text before the opening quote is no part of the format; without a name the first placeholder counts.
			Assert.Equal("lon.types.Integer", TypeOf(Inst(Get<IObjectType>(Pkg + "nvt.UNVT_padded.UNVT_padded"), "n")).BaseTypeName);
			Assert.True(new PrintfFormat("\"%d\",n").IsNumeric());
		}

		[Fact]
		public void StandardReferenceUnion_TakesTheIndexFromReference_AndTheFieldsFromPresentation()
		{
			// Presentation comes first in the union; Reference points at UNVT_bits, the kit's second NVT.
			var std = Import("nvt.UNVT_std.UNVT_std");

			Assert.Equal("2", ((IPropertyDeclaration)std.GetPropertyDeclaration("Index")).InitValue.ToString());
			Assert.Equal(new[] { "shown" }, std.DeclaredInstances.Select(i => i.Name));
		}

		[Fact]
		public void ProfileFlags_GiveDirectionPollingServiceType_AndThePrincipalNv()
		{
			var fpt = Import("fpt.UFPTfld.UFPTfld");
			string[] columns = { "Direction", "Polled", "ServiceType", "Principal", "Mandatory" };

			// 0xE0: input, polled, acknowledged.
			Assert.Equal(new object[] { "0", "1", "1", "0", "1" }, Values(Inst(fpt, "nviA"), columns));
			// 0x18: output; unacknowledged wins over repeated; principalNV="2" marks the second member.
			Assert.Equal(new object[] { "1", "0", "3", "1", "1" }, Values(Inst(fpt, "nvoB"), columns));
			// 0x30: output, not polled; repeated wins over acknowledged; optional.
			Assert.Equal(new object[] { "1", "0", "2", "0", "0" }, Values(Inst(fpt, "nvoC"), columns));
			Assert.Equal(Pkg + "nvt.UNVT_bits.UNVT_bits", Values(Inst(fpt, "nvoB"), "Reference")[0]);
		}
	}
}
