using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using Xunit;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Tests
{
	/// <summary>One test per job of the design, run on the sample kit the way a host runs it.</summary>
	public class JobTests
	{
		private const string Pkg = "public.lon.types.80000c0000000000.";
		private const string TempNvt = Pkg + "nvt.UNVT_room_temp.UNVT_room_temp";
		private const string StatusNvt = Pkg + "nvt.UNVT_room_status.UNVT_room_status";
		private const string Cpt = Pkg + "cpt.UCPTmaxRoomTemp.UCPTmaxRoomTemp";
		private const string Fpt = Pkg + "fpt.UFPTroomController.UFPTroomController";
		private const string Enum = Pkg + "enumerations.room_mode_t";

		private readonly InMemoryOperationContext ctx = new InMemoryOperationContext();

		private IClientObject Get(string fullName)
		{
			return Server.Get<IClientObject>(ctx, fullName);
		}

		private List<string> Names()
		{
			return ctx.GetTemplate(ctx.DefaultServerPath).AllObjectNames.ToList();
		}

		private static string Init(IObjectType type, string property)
		{
			return Convert.ToString(((IPropertyDeclaration)type.GetPropertyDeclaration(property)).InitValue);
		}

		private static string Reference(IObjectType type, string instance)
		{
			return (string)type.DeclaredInstances.Single(i => i.Name == instance).GetPropertyInstanceDeclaration("Reference").Value;
		}

		private IList<IImportableType> LoadAndImport()
		{
			var importer = new LonTypesImporter();
			IList<IImportableType> types = importer.Load(Kits.Folder("sample"), ctx, ctx.DefaultServerPath, false);
			Assert.Equal(new[] { "80:00:0C:00:00:00:00:00" }, importer.LoadedDrfList);
			Assert.Empty(importer.SkippedDrfList);
			Server.ImportAll(ctx, types);
			return types;
		}

		[Fact]
		public void Import_SampleKit_PutsItsTypesOnTheServerAndReportsTheKit()
		{
			List<string> before = Names();
			var progress = new RecordingProgress();
			var importer = new DrfImportNew(ctx);

			Assert.True(importer.Import(progress, Kits.Folder("sample"), false));

			List<string> added = Names().Except(before).ToList();
			Assert.Contains(Pkg + "drf_v3_12", added);
			// ObjectsToUpdate lists every imported type (field, property and enumeration types too), nothing else.
			Assert.Equal(added.Where(n => n != Pkg + "drf_v3_12").OrderBy(n => n),
				importer.ObjectsToUpdate.Select(t => t.FullName).OrderBy(n => n));
			Assert.Contains("80:00:0C:00:00:00:00:00\n", progress.Errors);

			var enumeration = (IPropertyType)Get(Enum);
			Assert.Equal(new[] { "RM_NUL=-1", "RM_AUTO=0", "RM_COMFORT=1", "RM_ECONOMY=2", "RM_OFF=3" },
				enumeration.Enums.Select(e => e.Name + "=" + e.Value));

			var temp = (IObjectType)Get(TempNvt);
			Assert.True(temp.IsA("lon.types.NVT"));
			Assert.Equal("1", Init(temp, "Index"));
			var status = (IObjectType)Get(StatusNvt);
			Assert.Equal(new[] { "Occupied", "Window open", "noname", "Fan level", "Room mode", "code" },
				status.DeclaredInstances.Select(i => i.Name));
			// Every field of the structure has its field type on the server; the enumeration field's base is the enumeration's.
			Assert.All(status.DeclaredInstances, i => Assert.NotNull(Get(i.TypeName)));
			Assert.Equal(Pkg + "flds.room_mode_t_pid9223385230994309120", status.DeclaredInstances[4].TypeName);

			var cpt = (IObjectType)Get(Cpt);
			Assert.True(cpt.IsA("lon.types.CPT"));
			Assert.Equal(new[] { "0x0BB8", "0x0000", "0x1388" },
				new[] { Init(cpt, "DefaultValue"), Init(cpt, "MinimumValue"), Init(cpt, "MaximumValue") });

			var fpt = (IObjectType)Get(Fpt);
			Assert.True(fpt.IsA("lon.types.FunctionalBlock"));
			Assert.Equal("20000", Init(fpt, "Key"));
			Assert.Equal(TempNvt, Reference(fpt, "nviRoomTemp"));
			Assert.Equal(StatusNvt, Reference(fpt, "nvoRoomStatus"));
			Assert.Equal(Cpt, Reference(fpt, "cpMaxRoomTemp"));

			// A format file with no language or type file of its base name is passed over, and mkcat
			// may write more than a pipe holds.
			string mkcat = Path.Combine(Path.GetTempPath(), "mkcat-" + Guid.NewGuid().ToString("N"));
			// A copy keeps the stand-in's run bit; it writes 200 kB to each pipe, then runs the stand-in.
			File.Copy(importer.MkcatBinPath, mkcat);
			File.WriteAllText(mkcat, "#!/bin/sh\nhead -c 200000 /dev/zero\nhead -c 200000 /dev/zero >&2\nexec '" + importer.MkcatBinPath + "'\n");
			var other = new InMemoryOperationContext();
			Assert.True(new DrfImportNew(other) { MkcatBinPath = mkcat }.Import(new RecordingProgress(), Kits.SampleWithStrayFormatFile(), false));
			Assert.NotNull(Server.Get<IObjectType>(other, TempNvt));
		}

		[Fact]
		public void GetProgramId_OfEachKitFile_GivesTheKitsIdAndVersion_InAllThreeForms()
		{
			string folder = Kits.Folder("sample");
			var types = new Dictionary<string, DrfFileType>
			{
				{ ".enu", DrfFileType.DrfFileTypeLanguage }, { ".typ", DrfFileType.DrfFileTypeType },
				{ ".fpt", DrfFileType.DrfFileTypeFunctionalProfile }, { ".fmt", DrfFileType.DrfFileTypeFormat }
			};
			foreach (var kind in types)
			{
				string file = Path.Combine(folder, "acmeroom" + kind.Key);
				Version fromNew, fromTypes;
				int major, minor;
				Assert.Equal("80:00:0C:41:0A:04:04:1A", new DrfImportNew(ctx).GetProgramId(file, out fromNew));
				Assert.Equal("80:00:0C:41:0A:04:04:1A", new LonTypesImporter().GetProgramId(file, out fromTypes));
				Assert.Equal("80:00:0C:41:0A:04:04:1A", new DrfImport().GetProgramId(file, kind.Value, out major, out minor));
				Assert.Equal(new Version(3, 12), fromNew);
				Assert.Equal(new Version(3, 12), fromTypes);
				Assert.Equal((3, 12), (major, minor));
			}

			// A file with no header of its own and no language or type file of its base name: no id, no version.
			Version none;
			Assert.Null(new LonTypesImporter().GetProgramId(Path.Combine(folder, "catalog.cat"), out none));
			Assert.Null(none);
			Assert.Null(new DrfImportNew(ctx).GetProgramId(Path.Combine(folder, "catalog.cat"), out none));
			Assert.Null(none);
		}

		[Fact]
		public void Load_SampleKit_GivesItsImportableTypes_WhichImportOntoTheServer()
		{
			List<string> before = Names();

			IList<IImportableType> types = LoadAndImport();

			Assert.Equal(new[] { Enum, TempNvt, StatusNvt, Cpt, Fpt },
				types.Where(t => t is ImportableEnumeration || t is ImportableNvt || t is ImportableFpt).Select(t => t.FullOtmName));
			Assert.Equal(types.Select(t => t.FullOtmName).Distinct().OrderBy(n => n),
				Names().Except(before).Where(n => !n.EndsWith(".drf_v3_12")).OrderBy(n => n), StringComparer.OrdinalIgnoreCase);

			// A format file with no language or type file of its base name is passed over.
			Assert.Contains(new LonTypesImporter().Load(Kits.SampleWithStrayFormatFile(), ctx, ctx.DefaultServerPath, false), t => t.FullOtmName == TempNvt);
		}

		[Fact]
		public void LoadOne_Nvt_Cpt_Enum_Fpt_GivesThatOneTypeWithItsFields()
		{
			string typ = Path.Combine(Kits.Folder("sample"), "acmeroom.typ");
			string fptFile = Path.Combine(Kits.Folder("sample"), "acmeroom.fpt");

			// The second NVT of the file: the structure, with a field type and its property type for each field.
			IList<IImportableType> nvt = new LonTypesImporterTestHelper().LoadOneNvt(typ, ctx, ctx.DefaultServerPath, 1, 2);
			Assert.Equal(StatusNvt, nvt.Single(t => t is ImportableNvt).FullOtmName);
			Assert.Equal(new[] { "Occupied", "Window open", "noname", "Fan level", "Room mode", "code" },
				nvt.Where(t => t.FullOtmName.StartsWith(Pkg + "flds.")).Select(t => t.Name));
			Assert.Contains(nvt, t => t is ImportablePropertyType && t.FullOtmName == Pkg + "pt.UnsignedBitfield_0_7");

			IList<IImportableType> cpt = new LonTypesImporterTestHelper().LoadOneCpt(typ, ctx, ctx.DefaultServerPath, 1, 1);
			Assert.Equal(new[] { Pkg + "pt.Float_0x00000000_0x42480000", Pkg + "flds.Float_min0x00000000_max0x42480000_A1_B-2_C0_u40.1", Cpt },
				cpt.Select(t => t.FullOtmName));
			Assert.IsType<ImportableCpt>(cpt[2]);

			IList<IImportableType> enumeration = new LonTypesImporterTestHelper().LoadOneEnum(typ, ctx, ctx.DefaultServerPath, 1, 1);
			Assert.Equal(Enum, Assert.IsType<ImportableEnumeration>(Assert.Single(enumeration)).FullOtmName);

			IList<IImportableType> fpt = new LonTypesImporterTestHelper().LoadOneFpt(fptFile, ctx, ctx.DefaultServerPath, 1, 1);
			var profile = Assert.IsType<ImportableFpt>(Assert.Single(fpt));
			Assert.Equal(Fpt, profile.FullOtmName);
			Assert.Equal("cpMaxRoomTemp", Assert.Single(profile.CptReferences).Name);
		}

		[Fact]
		public void UpdateTypeNames_RenamesToVersionedIds_AndRemapsProfileReferences()
		{
			// Property types all have Index 0 and no version, so two in one batch would get the same
			// new name; the batch holds each NVT, CPT, enumeration and profile once.
			List<IImportableType> batch = LoadAndImport()
				.Where(t => !(t is ImportablePropertyType))
				.GroupBy(t => t.FullOtmName).Select(g => g.First()).ToList();
			var objects = new[] { Enum, TempNvt, StatusNvt, Cpt, Fpt }.ToDictionary(n => n, n => (IPackageObject)Get(n));

			new TypeNameHelper(ctx).UpdateTypeNames(batch);

			var kinds = new Dictionary<string, string> { { Fpt, "00" }, { Cpt, "01" }, { TempNvt, "02" }, { StatusNvt, "02" }, { Enum, "03" } };
			foreach (var kind in kinds)
			{
				string newName = objects[kind.Key].FullName;
				Assert.Matches("^public\\.lon\\.80000c0000000000\\." + kind.Value
					+ "80000c-0000-0000-0100-000000000000_[0-9a-f]{8}-0000-0000-0100-000000000000$", newName.ToLowerInvariant());
				Assert.Same(objects[kind.Key], Get(newName));
				Assert.Null(Get(kind.Key));
			}
			// Both NVTs share the id and differ by the version hash of their content.
			Assert.NotEqual(objects[TempNvt].FullName, objects[StatusNvt].FullName);

			var fpt = (IObjectType)objects[Fpt];
			Assert.Equal(objects[TempNvt].FullName, Reference(fpt, "nviRoomTemp"));
			Assert.Equal(objects[StatusNvt].FullName, Reference(fpt, "nvoRoomStatus"));
			Assert.Equal(objects[Cpt].FullName, Reference(fpt, "cpMaxRoomTemp"));
		}
	}
}
