// Example host: imports a kit folder into the stand-in object server and prints what was created.
// Usage: dotnet run --project example -- <kit folder> [--override]
using System;
using System.IO;
using System.Linq;
using MELSALIO.WorkStation.Lon.Common;
using MELSALIO.WorkStation.Lon.DrfImporterOld;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace DrfImportExample
{
	/// <summary>
	/// Writes every report to standard output as a three-wide percentage followed by the text;
	/// Canceling is always false, so nothing here ever asks the operation to stop.
	/// </summary>
	internal class ConsoleProgress : IProgressOperation
	{
		public bool Canceling { get { return false; } }

		public void ReportProgress(int percentage, string message)
		{
			Console.WriteLine("[{0,3}%] {1}", percentage, message);
		}

		/// <summary>
		/// isError and stop are not printed, so plain errors and stopping errors look the same.
		/// </summary>
		public void ReportProgressError(int percentage, string name, string message, bool isError, bool stop)
		{
			Console.WriteLine("[{0,3}%] error in {1}: {2}", percentage, name, message);
		}

		public void ReportProgressError(int percentage, string message, string details)
		{
			Console.WriteLine("[{0,3}%] {1}{2}", percentage, message, details);
		}
	}

	internal static class Program
	{
		private static int Main(string[] args)
		{
			// The folder is the first argument that is not "--override", so the flag may come
			// before or after it; any later arguments are ignored.
			string folder = args.FirstOrDefault(a => a != "--override");
			if (folder == null)
			{
				Console.Error.WriteLine("usage: Example <kit folder> [--override]");
				// Exit codes: 2 for bad usage, 1 when the import fails, 0 when it succeeds.
				return 2;
			}

			var context = new InMemoryOperationContext();
			var importer = new DrfImportNew(context);
			// The folder is made absolute against the current directory before it is handed over.
			bool imported = importer.Import(new ConsoleProgress(), Path.GetFullPath(folder), args.Contains("--override"));
			Console.WriteLine("Import {0}", imported ? "succeeded" : "failed");
			// Messages print grouped as errors, then warnings, then info, each group in the order
			// it was added.
			foreach (string line in importer.DrfImportLog.Errors.Concat(importer.DrfImportLog.Warnings).Concat(importer.DrfImportLog.Info))
			{
				Console.WriteLine("log: {0}", line);
			}

			foreach (IInheritableType type in importer.ObjectsToUpdate)
			{
				Console.WriteLine();
				Console.WriteLine("{0} : {1}", type.FullName, type.BaseTypeName);
				var objectType = type as IObjectType;
				// Types that are not object types show only their name and base type.
				if (objectType == null)
				{
					continue;
				}
				foreach (IPropertyDeclaration property in objectType.GetPropertyDeclarations().OfType<IPropertyDeclaration>())
				{
					Console.WriteLine("  property {0} ({1}) = {2}", property.Name, property.TypeName, property.InitValue);
				}
				foreach (IDeclaredInstanceDeclaration instance in objectType.DeclaredInstances)
				{
					Console.WriteLine("  instance {0} : {1}", instance.Name, instance.TypeName);
				}
			}

			Console.WriteLine();
			// The ordinal sort gives a fixed order whatever order the file system returns; a null
			// program id prints as "(no program id)".
			foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
			{
				Version version;
				string programId = importer.GetProgramId(file, out version);
				Console.WriteLine("{0}: {1} {2}", Path.GetFileName(file), programId ?? "(no program id)", version);
			}
			return imported ? 0 : 1;
		}
	}
}
