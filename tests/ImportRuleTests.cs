using System.IO;
using System.Linq;
using System.Xml.Linq;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using Xunit;
using static MELSALIO.WorkStation.Lon.DrfImporterOld.Tests.Server;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Tests
{
	/// <summary>The rules, branches and error paths the import jobs rest on.</summary>
	public class ImportRuleTests
	{
		// The sample kit (scope 3) lands in this package; its files in the drf_ type of its version.
		private const string Sample = "public.lon.types.80000c0000000000.";
		private const string SampleId = "80:00:0C:00:00:00:00:00";
		// The standard kit (all-zero id) and the kit imp-linked (scope 4) land in these packages.
		private const string Standard = "public.lon.types.standard.";
		private const string Linked = "public.lon.types.80000c410a000000.";

		/// <summary>Any of the sample's types; its drf_ type is left out, as MapFactory keeps every map of the process and saves it to each server.</summary>
		private static bool HasSampleTypes(InMemoryOperationContext ctx)
		{
			return ctx.GetTemplate(ctx.DefaultServerPath).AllObjectNames.Any(n => n.StartsWith(Sample, System.StringComparison.OrdinalIgnoreCase) && !n.Contains(".drf_"));
		}

		private static byte[] Bytes(IObjectType type, string property)
		{
			using (var stream = ((IPropertyDeclaration)type.GetPropertyDeclaration(property)).GetFileReadStream())
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				return copy.ToArray();
			}
		}

		[Fact]
		public void BuiltInKitIsSkippedWithoutOverrideAndReadWithIt()
		{
			var ctx = new InMemoryOperationContext();
			// The server's own library holds the kit's package under lon.types.
			ctx.CreatePublicObjectType(ctx.DefaultServerPath, "lon.types.80000c0000000000.nvt.UNVT_room_temp.UNVT_room_temp", "lon.types.NVT");

			var progress = new RecordingProgress();
			Assert.False(new DrfImportNew(ctx).Import(progress, Kits.Folder("sample"), false));
			Assert.False(HasSampleTypes(ctx));
			var report = Assert.Single(progress.Errors);
			Assert.Contains("Ignored standard kits", report);
			Assert.Contains(SampleId, report);

			// Beside a kit that is imported, the skipped one is reported after the loaded ones.
			var mixed = Kits.Copy("sample");
			File.Copy(Path.Combine(Kits.Folder("imp-scoped"), "imp.enu"), Path.Combine(mixed, "imp.enu"));
			File.Copy(Path.Combine(Kits.Folder("imp-scoped"), "imp.fpt"), Path.Combine(mixed, "imp.fpt"));
			progress = new RecordingProgress();
			Assert.True(new DrfImportNew(ctx).Import(progress, mixed, false));
			Assert.False(HasSampleTypes(ctx));
			Assert.StartsWith("Ignored standard kits:", progress.Errors.Last());
			Assert.EndsWith("\n" + SampleId + "\n", progress.Errors.Last());

			progress = new RecordingProgress();
			var importer = new DrfImportNew(ctx);
			Assert.True(importer.Import(progress, Kits.Folder("sample"), true));
			Assert.NotNull(Get<IObjectType>(ctx, Sample + "nvt.UNVT_room_temp.UNVT_room_temp"));
			Assert.Contains(importer.ObjectsToUpdate, t => t.FullName == Sample + "fpt.UFPTroomController.UFPTroomController");
			Assert.DoesNotContain(progress.Errors, e => e.Contains("Ignored standard kits"));

			var loader = new LonTypesImporter();
			Assert.Empty(loader.Load(Kits.Folder("sample"), ctx, ctx.DefaultServerPath, false));
			Assert.Equal(new[] { SampleId }, loader.SkippedDrfList);
			Assert.Empty(loader.LoadedDrfList);
			Assert.Contains(loader.Load(Kits.Folder("sample"), ctx, ctx.DefaultServerPath, true), t => t.Name == "UNVT_room_temp");
			Assert.Equal(new[] { SampleId }, loader.LoadedDrfList);
			Assert.Empty(loader.SkippedDrfList);
		}

		[Fact]
		public void KnownTypeIsUpdatedNotCreatedAgain()
		{
			var ctx = new InMemoryOperationContext();
			var kit = Kits.Copy("sample");
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), kit, false));
			var nvt = Get<IObjectType>(ctx, Sample + "nvt.UNVT_room_temp.UNVT_room_temp");
			var status = Get<IObjectType>(ctx, Sample + "nvt.UNVT_room_status.UNVT_room_status");
			var modes = Get<IPropertyType>(ctx, Sample + "enumerations.room_mode_t");
			int statusFields = status.DeclaredInstances.Count;
			Assert.Equal(5, modes.Enums.Count);

			string enu = Path.Combine(kit, "acmeroom.enu"), typ = Path.Combine(kit, "acmeroom.typ");
			File.WriteAllText(enu, File.ReadAllText(enu).Replace(">Room temperature<", ">Air temperature<").Replace(">Window open<", ">Window state<"));
			File.WriteAllText(typ, File.ReadAllText(typ).Replace("<member value=\"3\" name=\"RM_OFF\"/>", "<member value=\"3\" name=\"RM_OFF\"/><member value=\"4\" name=\"RM_BOOST\"/>"));
			var importer = new DrfImportNew(ctx);
			Assert.True(importer.Import(new RecordingProgress(), kit, false));

			Assert.Same(nvt, Get<IObjectType>(ctx, Sample + "nvt.UNVT_room_temp.UNVT_room_temp"));
			Assert.Equal("Air temperature", nvt.Description);
			Assert.Same(modes, Get<IPropertyType>(ctx, Sample + "enumerations.room_mode_t"));
			Assert.Equal(6, modes.Enums.Count);
			Assert.Same(status, Get<IObjectType>(ctx, Sample + "nvt.UNVT_room_status.UNVT_room_status"));
			// Its fields are declared afresh, not added to the old ones.
			Assert.Equal(statusFields, status.DeclaredInstances.Count);
			Assert.Contains(status.DeclaredInstances, i => i.Name == "Window state");
			Assert.Contains(nvt, importer.ObjectsToUpdate);
			Assert.Contains(modes, importer.ObjectsToUpdate);
		}

		[Fact]
		public void CancelingStopsTheImport()
		{
			var ctx = new InMemoryOperationContext();
			var progress = new RecordingProgress { Canceling = true };
			var importer = new DrfImportNew(ctx);

			Assert.False(importer.Import(progress, Kits.Folder("sample"), false));
			Assert.Contains("Operation cancelled by user.", progress.Messages);
			Assert.Empty(importer.ObjectsToUpdate);
			Assert.Null(Get<IObjectType>(ctx, Sample + "nvt.UNVT_room_temp.UNVT_room_temp"));
		}

		[Fact]
		public void ImportFailsAndSaysWhy()
		{
			// mkcat exiting non-zero: the reason goes to the log only.
			var ctx = new InMemoryOperationContext();
			var progress = new RecordingProgress();
			var importer = new DrfImportNew(ctx) { MkcatBinPath = "/bin/false" };
			Assert.False(importer.Import(progress, Kits.Folder("sample"), false));
			Assert.Equal(new[] { "Error while importing some mkcat Logger nodes." }, importer.DrfImportLog.Errors);
			Assert.Empty(progress.Errors);
			Assert.False(HasSampleTypes(ctx));

			// A file without extension stops the copy before mkcat runs, and says nothing.
			var kit = Kits.Copy("sample");
			File.WriteAllText(Path.Combine(kit, "README"), "notes");
			importer = new DrfImportNew(ctx) { MkcatBinPath = "/bin/false" };
			Assert.False(importer.Import(progress, kit, false));
			Assert.Empty(importer.DrfImportLog.Errors);
			Assert.Empty(progress.Errors);
			Assert.False(HasSampleTypes(ctx));

			// A kit with only a language file loads but has no type to import.
			kit = Kits.Copy("sample");
			foreach (var file in Directory.GetFiles(kit).Where(f => !f.EndsWith(".enu")))
			{
				File.Delete(file);
			}
			Assert.False(new DrfImportNew(ctx).Import(progress, kit, false));
			Assert.Contains("No types were imported", Assert.Single(progress.Errors));
		}

		[Fact]
		public void KitFilesAndMapAreStoredOnTheDrfType()
		{
			var ctx = new InMemoryOperationContext();
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), Kits.Folder("sample"), false));
			var drf = Get<IObjectType>(ctx, Sample + "drf_v3_12");

			foreach (var ext in new[] { "enu", "typ", "fpt", "fmt" })
			{
				Assert.Equal(File.ReadAllBytes(Path.Combine(Kits.Folder("sample"), "acmeroom." + ext)), Bytes(drf, ext.ToUpperInvariant()));
			}
			var map = Bytes(drf, "MAP");
			Assert.Equal("Variables", XDocument.Load(new MemoryStream(map)).Root.Name.LocalName);
			using (var table = DrfHelper.GetMapTable(ctx, ctx.DefaultServerPath, Sample.TrimEnd('.')))
			using (var copy = new MemoryStream())
			{
				table.CopyTo(copy);
				Assert.Equal(map, copy.ToArray());
			}
		}

		/// <summary>
		/// Imports the sample kit (scope 3), then loads and imports the kit imp-scoped (same id, scope 6,
		/// a profile only) the way a host does through LonTypesImporter; returns the profile's type.
		/// </summary>
		private static IObjectType ImportScopedProfile(InMemoryOperationContext ctx)
		{
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), Kits.Folder("sample"), false));
			var types = new LonTypesImporter().Load(Kits.Folder("imp-scoped"), ctx, ctx.DefaultServerPath, false);
			IInheritableType fpt;
			string message;
			Assert.True(Assert.Single(types).Import(ctx, new KnownLonTypes(ctx, ctx.DefaultServerPath, false), out fpt, out message, ctx.DefaultServerPath));
			return (IObjectType)fpt;
		}

		private static object Value(IObjectType type, string instance, string property)
		{
			var value = type.DeclaredInstances.Single(i => i.Name == instance).GetPropertyInstanceDeclaration(property);
			return value == null ? null : value.Value;
		}

		/// <summary>The fields declared below a structure field of the type, as "name flags".</summary>
		private static string[] Children(IObjectType type, string instance)
		{
			var parent = (DeclaredInstanceDeclaration)type.DeclaredInstances.Single(i => i.Name == instance);
			return parent.DeclaredInstances.Cast<DeclaredInstanceDeclaration>().Select(i => i.Name + " " + i.Flags.ToString("X")).ToArray();
		}

		/// <summary>Imports the kit imp-linked (scope 4), whose NVT and profile point at scope 3 and 0; returns its NVT.</summary>
		private static IObjectType ImportLinkedNvt(InMemoryOperationContext ctx)
		{
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), Kits.Folder("imp-linked"), false));
			return Get<IObjectType>(ctx, Linked + "nvt.UNVT_linked.UNVT_linked");
		}

		[Fact]
		public void KitsInOneServerKeepTheirOwnFilesAndLinkToStandardTypes()
		{
			var ctx = new InMemoryOperationContext();
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), Kits.Folder("sample"), false));
			// The standard kit is built in (the server holds lon.types.standard) unless overridden.
			var progress = new RecordingProgress();
			Assert.False(new DrfImportNew(ctx).Import(progress, Kits.Folder("imp-standard"), false));
			var report = Assert.Single(progress.Errors);
			Assert.Contains("Ignored standard kits", report);
			Assert.Contains("\n00:00:00:00:00:00:00:00\n", report);
			Assert.Null(Get<IObjectType>(ctx, Standard + "nvt.SNVT_temp.SNVT_temp"));
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), Kits.Folder("imp-standard"), true));
			var nvt = ImportLinkedNvt(ctx);

			Assert.Equal(File.ReadAllBytes(Path.Combine(Kits.Folder("sample"), "acmeroom.enu")), Bytes(Get<IObjectType>(ctx, Sample + "drf_v3_12"), "ENU"));
			Assert.Equal(File.ReadAllBytes(Path.Combine(Kits.Folder("imp-standard"), "std.enu")), Bytes(Get<IObjectType>(ctx, Standard + "drf_v1_0"), "ENU"));

			// The scope 0 profile member and reference node find the standard types on the server.
			var fpt = Get<IObjectType>(ctx, Linked + "fpt.UFPTlinked.UFPTlinked");
			Assert.Equal(Standard + "nvt.SNVT_temp.SNVT_temp", Value(fpt, "nviTemp", "Reference"));
			Assert.Equal(new[] { "Temperature 4035" }, Children(nvt, "temp"));
		}

		[Fact]
		public void ReferencedNvtAndEnumerationAreReadBackFromTheServer()
		{
			var ctx = new InMemoryOperationContext();
			Assert.True(new DrfImportNew(ctx).Import(new RecordingProgress(), Kits.Folder("sample"), false));
			var nvt = ImportLinkedNvt(ctx);

			// The reference field carries the sample NVT's fields, its bitfield gap's filler still hidden.
			Assert.Equal(new[] { "Occupied 4035", "Window open 4035", "noname 4037", "Fan level 4035", "Room mode 4035", "code 4035" }, Children(nvt, "status"));
			// The enumeration field's values are those of the sample's enumeration.
			var mode = Get<IObjectType>(ctx, nvt.DeclaredInstances.Single(i => i.Name == "mode").TypeName);
			Assert.Equal(Sample + "enumerations.room_mode_t", mode.GetPropertyDeclaration("Value").TypeName);
		}

		[Fact]
		public void ResourcesComeFromOwnScopeLocalFileOrFallback()
		{
			// Strings of another scope come from the local file of that scope's program id.
			string dir = Path.GetDirectoryName(typeof(DrfHelper).Assembly.Location);
			string net = Path.Combine(dir, "LONLocalResourceMap_80000C410A000000.xml"), sns = Path.Combine(dir, "LONLocalResourceMap_80000C410A040400.xml");
			File.WriteAllText(net, "<Resources><Resource ResourceIndex=\"7\" ResourceValue=\"Net text\"/></Resources>");
			File.WriteAllText(sns, "<Resources><Resource ResourceIndex=\"8\" ResourceValue=\"Sns text\"/></Resources>");
			try
			{
				var fpt = ImportScopedProfile(new InMemoryOperationContext());
				Assert.Equal("Own text", Value(fpt, "nviOwn", "Comment"));
				Assert.Equal("Net text", Value(fpt, "nviNet", "Comment"));
				Assert.Equal("Sns text", Value(fpt, "nviSns", "Comment"));
				// No local file for scope 3: no text.
				Assert.Null(Value(fpt, "nviNone", "Comment"));
				// Comment 9 is missing from the local file: the description falls back to the name.
				Assert.Equal("Scoped profile", fpt.Description);
			}
			finally
			{
				File.Delete(net);
				File.Delete(sns);
			}
		}

		[Fact]
		public void ReferencesAndNamesFollowScopedProgramIds()
		{
			var fpt = ImportScopedProfile(new InMemoryOperationContext());

			// A scope 6 kit lands under its full id; its scope 3 references reach the sample's types
			// through the catalogs read from the server for each lower scope.
			Assert.Equal("public.lon.types.80000c410a04041a.fpt.UFPTscoped.UFPTscoped", fpt.FullName);
			Assert.Equal(Sample + "nvt.UNVT_room_temp.UNVT_room_temp", Value(fpt, "nviOwn", "Reference"));
			Assert.Equal(Sample + "cpt.UCPTmaxRoomTemp.UCPTmaxRoomTemp", Value(fpt, "cpMax", "Reference"));
			Assert.Equal("3", Value(fpt, "cpMax", "Scope"));

			Assert.Equal("80000C0000000000", DrfHelper.TypeNameToProgramId((string)Value(fpt, "nviOwn", "Reference"), false), ignoreCase: true);
			Assert.Equal("0000000000000000", DrfHelper.TypeNameToProgramId("public.lon.types.Standard.x", false));
			Assert.Null(DrfHelper.TypeNameToProgramId("public.lon.types.80000c41.nvt.X", false));
		}
	}
}
