using System;
using System.Collections.Generic;
using System.IO;
using MELSALIO.WorkStation.Lon.Common;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using Xunit;

// src keeps process-wide static state (DrfManager, FieldFactory, FieldCache, FormatManager,
// MapFactory, ResourceManager), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Tests
{
	/// <summary>The host's progress object: records what it is told and cancels on request.</summary>
	public class RecordingProgress : IProgressOperation
	{
		public bool Canceling { get; set; }
		public List<string> Messages { get; } = new List<string>();
		public List<string> Errors { get; } = new List<string>();

		public void ReportProgress(int percentage, string message)
		{
			Messages.Add(message);
		}

		public void ReportProgressError(int percentage, string name, string message, bool isError, bool stop)
		{
			Errors.Add(name + ": " + message);
		}

		public void ReportProgressError(int percentage, string message, string details)
		{
			Errors.Add(message + details);
		}
	}

	public static class Server
	{
		/// <summary>The server object of that full name as T, or null.</summary>
		public static T Get<T>(IOperationContext ctx, string fullName) where T : class
		{
			return ctx.GetObject(DrfHelper.OtmFullNameToPath(fullName, ctx.DefaultServerPath)) as T;
		}

		/// <summary>Imports each loaded type as a host does; every import succeeds under its own name.</summary>
		public static void ImportAll(IOperationContext ctx, IEnumerable<IImportableType> types)
		{
			var known = new KnownLonTypes(ctx, ctx.DefaultServerPath, false);
			foreach (IImportableType type in types)
			{
				IInheritableType imported;
				string message;
				Assert.True(type.Import(ctx, known, out imported, out message, ctx.DefaultServerPath), type.FullOtmName + ": " + message);
				Assert.Equal(type.FullOtmName, imported.FullName, ignoreCase: true);
			}
		}
	}

	public static class Kits
	{
		/// <summary>The kit folder under the test output's kits folder (the sample kit is "sample").</summary>
		public static string Folder(string name)
		{
			return Path.Combine(AppContext.BaseDirectory, "kits", name);
		}

		/// <summary>A fresh temporary copy of a kit folder, for tests that change or add files.</summary>
		public static string Copy(string name)
		{
			string target = Path.Combine(Path.GetTempPath(), "drfkit-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(target);
			foreach (string file in Directory.GetFiles(Folder(name)))
			{
				File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
			}
			return target;
		}

		/// <summary>A copy of the sample kit with a format file whose base name no language or type file has, in its catalog too.</summary>
		public static string SampleWithStrayFormatFile()
		{
			string kit = Copy("sample");
			File.WriteAllText(Path.Combine(kit, "stray.fmt"), "UNVT_stray: TEXT(\"%d\",n);\n");
			File.AppendAllText(Path.Combine(kit, "catalog.cat"), "stray.fmt\n");
			return kit;
		}
	}
}
