using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;

using MELSALIO.WorkStation.Lon.Common;
using MELSALIO.WorkStation.Lon.DrfImporterOld.Factories;
using MELSALIO.WorkStation.Lon.DrfImporterOld.Properties;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.OperationContext.Options;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
	/// <summary>
	/// Imports one folder of DRF files per Import call, keeping catalogs, loaded and skipped kit
	/// names and the types to update across the steps of that call.
	/// </summary>
	public class DrfImportNew
	{
		private readonly IOperationContext operationContext;
		private readonly IList<Catalog> mCatalogs;
		private readonly IList<Catalog> mImportedCatalogs;
		private IList<string> mBuiltInDrfs;
		private string mkcatBinPath;

		#region Properties

		private MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path ServerPath
		{
			get
			{
				// Without an operation context there is no server path, and later server calls
				// receive null.
				return operationContext == null ? null : operationContext.DefaultServerPath;
			}
		}

		public IDrfImportLog DrfImportLog { get; private set; }
		public Set<IInheritableType> ObjectsToUpdate { get; private set; }

		private IDictionary<string, string> LoadedDrfList { get; set; }

		private IDictionary<string, string> SkippedDrfList { get; set; }

		private IList<IImportableType> ImportableTypes { get; set; }

		public string MkcatBinPath
		{
			set
			{
				mkcatBinPath = value;
			}

			get
			{
				// Defaults to mkcat.exe in the application base directory, resolved once on first
				// read.
				return mkcatBinPath ?? (mkcatBinPath = AppDomain.CurrentDomain.BaseDirectory + "mkcat.exe");
			}
		}
		#endregion


		public DrfImportNew(IOperationContext operationContext)
		{
			this.operationContext = operationContext;
			// DrfManager, FieldFactory and FieldCache are static, so creating an importer resets
			// state shared with any other instance.
			DrfManager.Initialize(new EmptyNVTLoader());

			ImportableTypes = new List<IImportableType>();
			mBuiltInDrfs = new List<string>();
			LoadedDrfList = new Dictionary<string, string>();
			SkippedDrfList = new Dictionary<string, string>();
			mCatalogs = new List<Catalog>();
			mImportedCatalogs = new List<Catalog>();

			DrfImportLog = new DrfImportLog();
			ObjectsToUpdate = new Set<IInheritableType>();

			// FieldFactory writes into this instance's list. Load later replaces the list with the
			// sorted copy, and FieldFactory keeps the old one.
			FieldFactory.ImportableTypes = ImportableTypes;
			FieldCache.Clear();
		}

		/// <summary>
		/// Imports the drf files given an open connection to the object server.
		/// </summary>
		/// <param name="progressOperation">Object for interacting with the caller.</param>
		/// <param name="folderPath">Folder path where the drf files are located.</param>
		/// <param name="overrideBuiltInTypes">true or false to overwrite built-in types.</param>
		/// <returns>True if the import has succeeded, false otherwise.</returns>
		public bool Import(IProgressOperation progressOperation, string folderPath, bool overrideBuiltInTypes)
		{
			// On failure the reason is only added to DrfImportLog; nothing is reported through
			// progressOperation here.
			string tempFolderPath = CreateTemporaryFolder();
			if (tempFolderPath == null)
			{
				return false;
			}

			try
			{
				if (!CopyDrfFilesToTemporaryFolder(folderPath, tempFolderPath))
				{
					return false;
				}

				if (!CreateCatalogFile(tempFolderPath))
				{
					return false;
				}

				if (!Load(progressOperation, tempFolderPath, overrideBuiltInTypes))
				{
					return false;
				}

				if (!ImportImportableTypes(progressOperation, overrideBuiltInTypes))
				{
					return false;
				}

				// Saving all maps at the end, when there are no unresolve dependencies
				IList<IObjectType> maps = MapFactory.SaveAll(ServerPath, operationContext);
				ObjectsToUpdate.AddRange(maps);
			}
			finally
			{
				// Runs on every exit path, including early false returns and exceptions: the
				// temporary copies are removed and the shared DrfManager state is reset for the
				// next import.
				Directory.Delete(tempFolderPath, true);
				Clear();
			}

			return true;
		}

		private bool ImportImportableTypes(IProgressOperation progressOperation, bool overrideBuiltInTypes)
		{
			KnownLonTypes knownLonTypes = new KnownLonTypes(operationContext, ServerPath, overrideBuiltInTypes);

			int numberOfTypesImported = 0;
			foreach (var importableType in ImportableTypes)
			{
				// Types whose OTM name ends in "~" are skipped before counting, so they do not
				// advance the progress value.
				if (importableType.FullOtmName.EndsWith("~", StringComparison.Ordinal))
				{
					continue;
				}

				if (progressOperation != null && progressOperation.Canceling)
				{
					progressOperation.ReportProgress(100, Resources.DrfOperationCanceled);
					return false;
				}

				Interlocked.Increment(ref numberOfTypesImported);
				// Progress is count * 100 / total. For example, with 5 types the third gives
				// 3 * 100 / 5 = 60. A single type reports 100.
				int percentageCompleted = ImportableTypes.Count > 1
											? ((numberOfTypesImported * 100) / ImportableTypes.Count)
											: 100;

				if (importableType.IsRemoved())
					continue;

				IInheritableType type;
				string errorMessage;
				bool importSuccess = importableType.Import(operationContext, knownLonTypes, out type, out errorMessage,
															ServerPath);
				// A failed import with a null or empty message is not reported to the caller.
				if (!importSuccess && errorMessage != null && !errorMessage.Equals(string.Empty))
				{
					if (progressOperation != null)
					{
						progressOperation.ReportProgressError(percentageCompleted, importableType.Name,
																errorMessage, true, false);
					}
				}

				// Set membership keeps a type that several importables resolve to from being
				// updated twice.
				if (importSuccess && type != null && !ObjectsToUpdate.Contains(type))
				{
					ObjectsToUpdate.Add(type);
				}
			}

			ReportParsedDrfKits(progressOperation);

			ReportSkippedDrfKits(progressOperation);
			return true;
		}

		private void ReportParsedDrfKits(IProgressOperation progressOperation)
		{
			if (LoadedDrfList.Count > 0)
			{
				string message = LoadedDrfList.Aggregate(string.Empty,
					(current, loadedDrF) => current + loadedDrF.Value + "\n");

				progressOperation.ReportProgressError(100, message, string.Empty);
			}
		}

		private void ReportSkippedDrfKits(IProgressOperation progressOperation)
		{
			if (SkippedDrfList.Count > 0)
			{
				string message = SkippedDrfList.Aggregate(Resources.DrfIgnoredKits + "\n",
					(current, skippedDrF) => current + skippedDrF.Value + "\n");

				progressOperation.ReportProgressError(100, message, string.Empty);
			}
		}

		private void ReportNoLoadedDrfKits(IProgressOperation progressOperation)
		{
			string message = "\n" + Resources.DrfIgnoredKits + "\n";
			message = SkippedDrfList.Aggregate(message, (current, skippedDrF) => current + skippedDrF.Value + "\n");
			message = message + "\n" + Resources.DrfNoTypesImported;
			progressOperation.ReportProgressError(100, message, string.Empty);
		}

		private void DisplayDrfImportLog(IProgressOperation progressOperation)
		{
			string message = DrfImportLog.Errors.Aggregate(string.Empty, (current, error) => current + error);
			message = DrfImportLog.Warnings.Aggregate(message, (current, warning) => current + warning);
			// With errors the whole text goes out as an error; otherwise, any warnings go out as
			// plain progress at 20 percent.
			if (DrfImportLog.HasErrors)
			{
				progressOperation.ReportProgressError(100, message, string.Empty);
			}
			else if (message != string.Empty)
			{
				progressOperation.ReportProgress(20, message);
			}
			DrfImportLog.Clear();
		}

		/// <summary>
		/// Copies the drf files to a temporary folder to prepare them for the mkcat execution.
		/// The method exclude further copied files of the ".cat" extension.
		/// </summary>
		/// <param name="drfImportPath">The folder with drf files to copy.</param>
		/// <param name="tempDirPath">The temporary folder path where the drf files are copied.</param>
		/// <returns>True if copying does not fail, false otherwise.</returns>
		private static bool CopyDrfFilesToTemporaryFolder(string drfImportPath, string tempDirPath)
		{
			// Only the top folder is read. Any file without an extension aborts the whole copy and
			// therefore the import.
			foreach (string drfFileName in Directory.GetFiles(drfImportPath, "*", SearchOption.TopDirectoryOnly))
			{
				string extension = System.IO.Path.GetExtension(drfFileName);
				if (string.IsNullOrEmpty(extension))
				{
					return false;
				}

				// Existing catalog files are left out so that mkcat builds a fresh one from
				// exactly the copied files.
				if (!extension.Equals(".cat", StringComparison.OrdinalIgnoreCase))
				{
					string destFileName = System.IO.Path.Combine(tempDirPath, System.IO.Path.GetFileName(drfFileName));
					File.Copy(drfFileName, destFileName);
					// Clears read-only and similar attributes so that the recursive delete in
					// Import can remove the copies.
					File.SetAttributes(destFileName, FileAttributes.Normal);
				}
			}
			return true;
		}

		/// <summary>
		/// Creates a new Directory with a random name in the default temporary folder path.
		/// </summary>
		/// <returns>The path of the directory if it was created, null otherwise.</returns>
		private string CreateTemporaryFolder()
		{
			string tempFolderPath = null;

			try
			{
				tempFolderPath = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName();
				Directory.CreateDirectory(tempFolderPath);
			}
			catch (SecurityException)
			{
				DrfImportLog.AddError(Resources.DrfAccessTempDirectory);
			}
			catch (IOException)
			{
				DrfImportLog.AddError(Resources.DrfCreateInTempDirectory);
			}
			catch (UnauthorizedAccessException)
			{
				DrfImportLog.AddError(Resources.DrfAccessTempDirectory);
			}
			catch (ArgumentException)
			{
				DrfImportLog.AddError(Resources.DrfCreateInTempDirectory);
			}
			catch (NotSupportedException)
			{
				DrfImportLog.AddError(Resources.DrfCreateInTempDirectory);
			}
			return tempFolderPath;
		}

		/// <summary>
		/// Creates a new CAT (catalog) file in a temporary folder with a call to mkcat
		/// with all DRFs and DRF language files present in the temporary folder.
		/// </summary>
		/// <param name="tempFolderPath">The temporary folder that contains the DRF files.</param>
		private bool CreateCatalogFile(string tempFolderPath)
		{
			using var mkcatProcess = new Process
			{
				StartInfo =
				{
					FileName = MkcatBinPath,
					UseShellExecute = false,
					WorkingDirectory = tempFolderPath,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				},
				EnableRaisingEvents = false
			};

			mkcatProcess.Start();
			// Standard output and error are read and dropped, so mkcat never blocks on a full pipe.
			mkcatProcess.BeginOutputReadLine();
			mkcatProcess.BeginErrorReadLine();
			// mkcat gets 5 seconds; a timeout, after which it is stopped, or a nonzero exit code
			// fails the import.
			if (!mkcatProcess.WaitForExit(5000) || mkcatProcess.ExitCode != 0)
			{
				if (!mkcatProcess.HasExited)
				{
					mkcatProcess.Kill(true);
				}
				DrfImportLog.AddError(Resources.DrfImportMkcatError);
				return false;
			}
			return true;
		}

		/// <summary>
		///  This method reads theDRF files and loads types and other entities.
		///  First the enu, then the typ (in order to map to enumerations in the
		///  typ file to the correct type from the enu), then the fpt, then
		///  the fmt files.
		/// <param name="progressOperation">Object for interacting with the caller.</param>
		/// <param name="catalogFilePath">Catalog file path.</param>
		/// <param name="overrideBuiltInTypes">true or false to overwrite built-in types.</param>
		/// </summary>
		private bool Load(IProgressOperation progressOperation, string catalogFilePath, bool overrideBuiltInTypes)
		{
			// cache for version lookups, which should save time over using IndexOf
			var versions = new Dictionary<string, string>();

			// cache for progamImd lookups
			var programIds = new Dictionary<string, string>();

			using (var catalogParser = new CatalogParser(catalogFilePath))
			{
				// the method GetFile checks for data, however, we cannot be
				// sure if the drf files contain anything other than the version
				// number.  The following two/three loops read the version number
				// and cache it.

				// get all the lang file's data
				ResourceManager.Clear();

				// Language files are read first so that ResourceManager and the version cache are
				// filled before type files refer to them. File numbers are 1-based.
				for (UInt16 i = 1; i <= catalogParser.numLangFiles; i++)
				{
					GetVersion(catalogParser, versions, programIds, DrfFileType.DrfFileTypeLanguage, i);
					ReadOneFile(catalogParser, DrfFileType.DrfFileTypeLanguage, i, versions, programIds, overrideBuiltInTypes);
				}

				// get the data
				for (UInt16 i = 1; i <= catalogParser.numTypeFiles; i++)
				{
					GetVersion(catalogParser, versions, programIds, DrfFileType.DrfFileTypeType, i);
					ReadOneFile(catalogParser, DrfFileType.DrfFileTypeType, i, versions, programIds, overrideBuiltInTypes);
				}

				// there is no version information in fpt nor fmt files.
				for (UInt16 i = 1; i <= catalogParser.numFPTFiles; i++)
				{
					ReadOneFile(catalogParser, DrfFileType.DrfFileTypeFunctionalProfile, i, versions, programIds, overrideBuiltInTypes);
				}

				for (UInt16 i = 1; i <= catalogParser.numFormatFiles; i++)
				{
					ReadOneFile(catalogParser, DrfFileType.DrfFileTypeFormat, i, versions, programIds, overrideBuiltInTypes);
				}
			}

			// Property types are placed before the other types, and Union drops duplicates
			// according to Equals.
			ImportableTypes = SortTypes(ImportableTypes);

			// The log is shown and then cleared, so each message reaches the caller once.
			DisplayDrfImportLog(progressOperation);

			// An empty run still reports the kits it skipped, then ends the import with false.
			if ((LoadedDrfList.Count == 0) || (ImportableTypes == null) || (ImportableTypes.Count == 0))
			{
				ReportNoLoadedDrfKits(progressOperation);
				return false;
			}

			return true;
		}

		private static void Clear()
		{
			DrfManager.Instance.Clear();
		}

		public string GetProgramId(string drfFile, DrfFileType fileType, out Int32 majorDataVersion,
									out Int32 minorDataVersion)
		{
			var drfParser = new ProgramIdParser();
			string id = drfParser.GetProgramId(drfFile, fileType);
			majorDataVersion = drfParser.majorDataVer;
			minorDataVersion = drfParser.minorDataVer;

			return id;
		}

		/// <summary>
		/// convenience method - delegate
		/// </summary>
		/// <param name="catalogParser"></param>
		/// <param name="fileType"></param>
		/// <param name="fileNumber"></param>
		/// <param name="versions"></param>
		/// <param name="programIds"></param>
		protected void ReadOneFile(CatalogParser catalogParser, DrfFileType fileType, UInt16 fileNumber,
									Dictionary<string, string> versions, Dictionary<string, string> programIds,
									bool overrideBuiltInTypes)
		{
			ReadOneFile(catalogParser, fileType, fileNumber, versions, programIds, 0, DithType.DithUndefined,
						overrideBuiltInTypes);
		}

		/// <summary>
		/// Read the specified DRF file.
		/// </summary>
		/// <param name="catalogParser"></param>
		/// <param name="fileType"></param>
		/// <param name="fileNumber"></param>
		/// <param name="versions"></param>
		/// <param name="programIds"></param>
		/// <param name="typeNumber"></param>
		/// <param name="type"></param>
		protected void ReadOneFile(CatalogParser catalogParser, DrfFileType fileType, UInt16 fileNumber,
									Dictionary<string, string> versions, Dictionary<string, string> programIds,
									UInt16 typeNumber, DithType type, bool overrideBuiltInTypes)
		{
			var programId = new Byte[8];
			// Each match scope from 3 to 6 keeps this many leading bytes of the program ID and
			// zeroes the rest. For example, scope 4 keeps 5 bytes and scope 6 keeps all 8. Below
			// scope 3 the ID stays all zero, and ubMatchScope must not exceed 6 or the lookup
			// throws.
			var matchScopes = new Int32[7] { 0, 0, 0, 3, 5, 7, 8 };
			using (var drfFile = catalogParser.GetFile(fileType, fileNumber))
			{
				if (drfFile.ubMatchScope >= 3)
				{
					int copyIndex = 0;
					// copyIndex is incremented before the body runs, so the body sees 1..8 and
					// writes to index copyIndex - 1.
					while (copyIndex++ < 8)
					{
						if (copyIndex > matchScopes[drfFile.ubMatchScope])
						{
							programId[copyIndex - 1] = 0;
						}
						else
						{
							programId[copyIndex - 1] = drfFile.pProgID[copyIndex - 1];
						}
					}
				}
				var progId = new ProgramId(programId);
				string progIdAsString;
				string version;
				if (fileType == DrfFileType.DrfFileTypeFormat)
				{
					// Obtain the version from the respective language file.
					string progIdFileName = System.IO.Path.GetFileNameWithoutExtension(drfFile.sFileName);
					// Format files carry no version, so their program ID comes from the language
					// or type file with the same base name recorded by GetVersion. If no such file
					// exists, the format file is not read.
					if (!programIds.ContainsKey(progIdFileName))
					{
						return;
					}
					progIdAsString = programIds[progIdFileName];
					version = "v" + versions[progIdAsString];
				}
				else
				{
					progIdAsString = progId.ToString();
					// GetVersion must have run for this ID first; for type and language files,
					// Load calls it just before this method.
					version = "v" + versions[progId.ToString()];
				}

				// Built-in kits are skipped before anything is recorded in LoadedDrfList or read
				// into a catalog; they show up only in the skipped-kits report.
				if (!overrideBuiltInTypes && AlreadyInBuiltIn(progId))
				{
					if (!SkippedDrfList.ContainsKey(progIdAsString))
					{
						SkippedDrfList.Add(progIdAsString, progIdAsString);
					}
					return;
				}

				if (!LoadedDrfList.ContainsKey(progIdAsString))
				{
					LoadedDrfList.Add(progIdAsString, progIdAsString);
				}

				Catalog catalog;
				var scope = (Scope)drfFile.ubMatchScope;

				//if this catalog has NOT been imported yet.
				if (GetImportedCatalog(progId, scope) == null)
				{
					//Get it from the in-memory Catalogs
					catalog = DrfManager.Instance.GetCatalog(progId, scope, false);
					catalog.Clear();

					mImportedCatalogs.Add(catalog);
					// Only catalogs not loaded from the server are added here, so mCatalogs holds
					// one entry per program ID and scope.
					if (GetCatalog(progId, scope) == null) //this catalog is not present in otm object server
					{
						mCatalogs.Add(catalog);
					}
				}
				else
				{
					//use the catalog saved previously
					catalog = GetImportedCatalog(progId, scope);
				}

				PopulateCatalogsFromComl(progId, scope);
				// Nothing is read into the catalog until at least one version has been cached; the
				// file is still counted as loaded.
				if (versions.Count > 0)
				{
					MapFactory.CreateMap(progIdAsString, version);
					var drfBlueprintFactory = new DrfBlueprintFactory();
					switch (fileType)
					{
						case DrfFileType.DrfFileTypeType:
							ReadTypeFile((TypeFileParser)drfFile, catalog, progId, type, typeNumber);
							drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeType, drfFile.sFileName, progIdAsString,
																	version, operationContext, ServerPath);
							break;
						case DrfFileType.DrfFileTypeLanguage:
							ReadLanguageFile((LanguageFileParser)drfFile, progId);
							drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeLanguage, drfFile.sFileName, progIdAsString,
																	version, operationContext, ServerPath);
							break;
						case DrfFileType.DrfFileTypeFunctionalProfile:
							ReadFunctionalProfileFile((FunctionalProfileFileParser)drfFile, catalog, progId, typeNumber);
							drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeFunctionalProfile, drfFile.sFileName, progIdAsString,
																	version, operationContext, ServerPath);
							break;
						case DrfFileType.DrfFileTypeFormat:
							// get program id from Language File
							string progIdFileName = System.IO.Path.GetFileNameWithoutExtension(drfFile.sFileName);
							// A format file without a usable base name is ignored without
							// reporting anything.
							if (string.IsNullOrEmpty(progIdFileName))
							{
								return;
							}

							// Format files whose base name matches no language or type file get no
							// blueprint.
							if (programIds.ContainsKey(progIdFileName))
							{
								string progIdLangFile = programIds[progIdFileName];
								string langVersion = "v" + versions[progIdLangFile];
								drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeFormat, drfFile.sFileName,
																		programIds[progIdFileName], langVersion,
																		operationContext, ServerPath);
							}
							break;
					}
				}
			}
		}

		private static void GetVersion(CatalogParser catalogParser, Dictionary<string, string> versions,
										Dictionary<string, string> programIDs, DrfFileType fileType, UInt16 fileNumber)
		{
			var programId = new Byte[8];
			// Same scope masking as in ReadOneFile. Both must stay identical, because the
			// resulting ID string is the key into versions and programIDs.
			var matchScopes = new Int32[7] { 0, 0, 0, 3, 5, 7, 8 };
			using (var drfFile = catalogParser.GetFile(fileType, fileNumber))
			{
				if (drfFile.ubMatchScope >= 3)
				{
					int copyIndex = 0;
					while (copyIndex++ < 8)
					{
						if (copyIndex > matchScopes[drfFile.ubMatchScope])
						{
							programId[copyIndex - 1] = 0;
						}
						else
						{
							programId[copyIndex - 1] = drfFile.pProgID[copyIndex - 1];
						}
					}
				}
				var progId = new ProgramId(programId);
				if (!versions.ContainsKey(progId.ToString()))
				{
					// version is like 3_11
					var version = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", drfFile.usMajor, drfFile.ubMinor);

					// The version is stored as major_minor, for example major 3 and minor 11 give
					// "3_11". The first file seen for a program ID sets it and later files do not
					// change it.
					versions[progId.ToString()] = version;
				}

				var progIdFileName = System.IO.Path.GetFileNameWithoutExtension(drfFile.sFileName);
				if (!string.IsNullOrEmpty(progIdFileName) && !programIDs.ContainsKey(progIdFileName))
				{
					// Keyed by file name without extension, so the format file "abc.fmt" resolves
					// through "abc.enu" or "abc.typ". The first file with that base name wins.
					programIDs[progIdFileName] = progId.ToString();
				}
			}
		}

		private static void ReadHeaderInfo(DrfFileParser drfFileParser, Catalog catalog)
		{
			catalog.SetInformation(drfFileParser.psDescription, drfFileParser.psCreator, drfFileParser.psUrl);
		}

		private void ReadTypeFile(TypeFileParser typeFileParser, Catalog catalog, ProgramId progId, DithType type,
									UInt16 typeNumber)
		{
			ReadHeaderInfo(typeFileParser, catalog);

			switch (type)
			{
				case DithType.DithUndefined:
					for (UInt16 i = 1; i <= typeFileParser.numEnumSets; i++)
					{
						ReadOneEnumeration(typeFileParser, catalog, i);
					}
					for (UInt16 i = 1; i <= typeFileParser.numNVTs; i++)
					{
						ReadOneNvtType(typeFileParser, catalog, i, progId);
					}
					for (UInt16 i = 1; i <= typeFileParser.numCPTs; i++)
					{
						ReadOneCptType(typeFileParser, catalog, i, progId);
					}
					break;
				case DithType.DithEnum:
					ReadOneEnumeration(typeFileParser, catalog, typeNumber);
					break;
				case DithType.DithNvt:
					ReadOneNvtType(typeFileParser, catalog, typeNumber, progId);
					break;
				case DithType.DithCpt:
					ReadOneCptType(typeFileParser, catalog, typeNumber, progId);
					break;
			}
		}

		private void ReadOneNvtType(TypeFileParser typeFileParser, Catalog catalog, UInt16 typeNumber, ProgramId progId)
		{
			using (var nvtParser = typeFileParser.GetNVT(typeNumber))
			{
				// Entries the parser marks invalid are skipped without reporting anything;
				// enumerations and property types do the same.
				if (!nvtParser.valid)
				{
					return;
				}
				var nvt = NvtFactory.NvtFromLdrf(nvtParser, catalog, typeNumber, (UInt16)catalog.Scope, progId);
				var importableNvt = new ImportableNvt(nvt.Name, nvt);
				ImportableTypes.Add(importableNvt);
				catalog.AddNvt(nvt);
			}
		}

		private void ReadOneCptType(TypeFileParser typeFileParser, Catalog catalog, UInt16 typeNumber, ProgramId progId)
		{
			using (var cptParser = typeFileParser.GetCPT(typeNumber))
			{
				if (!cptParser.valid)
				{
					return;
				}

				// HexStringConverter.IsLittleEndian is shared static state. It is forced to false
				// for these conversions and restored in finally, so other users see their previous
				// setting even if CptFromLdrf throws.
				bool isLittleEndian = HexStringConverter.IsLittleEndian;
				HexStringConverter.IsLittleEndian = false;

				try
				{
					string initValue = string.Empty;
					string minValue = string.Empty;
					string maxValue = string.Empty;
					if (cptParser.init != null)
					{
						initValue = HexStringConverter.ToHexString("0x", cptParser.init);
					}

					if (cptParser.min != null)
					{
						minValue = HexStringConverter.ToHexString("0x", cptParser.min);
					}

					if (cptParser.max != null)
					{
						maxValue = HexStringConverter.ToHexString("0x", cptParser.max);
					}
					var cpt = CptFactory.CptFromLdrf(
													cptParser,
													catalog,
													typeNumber,
													(UInt16)catalog.Scope,
													progId,
													initValue,
													minValue,
													maxValue,
													cptParser.inheritable);

					var importableCpt = new ImportableCpt(cpt.Name, cpt);

					ImportableTypes.Add(importableCpt);
					catalog.AddCpt(cpt);
				}
				finally
				{
					HexStringConverter.IsLittleEndian = isLittleEndian;
				}
			}
		}

		private void ReadOneEnumeration(TypeFileParser typeFileParser, Catalog catalog, UInt16 typeNumber)
		{
			EnumerationParser enumParser = typeFileParser.GetEnumeration(typeNumber);

			if (!enumParser.valid)
			{
				return;
			}
			string tag = enumParser.tag;
			string fileName = enumParser.fileName;
			// GetOrCreateEnumeration may return an existing enumeration, so its values are
			// appended to whatever it already holds.
			EnumerationType enumeration = catalog.GetOrCreateEnumeration(typeNumber, tag, fileName);
			ImportableTypes.Add(new ImportableEnumeration(enumeration.Name, enumeration));
			for (UInt16 i = 1; i <= enumParser.memberCount; i++)
			{
				EnumerationMember member = enumParser.GetEnumMemberNameByIndex(i);
				enumeration.AddEnumerationValue((int)member.value, member.memberName);
			}
		}

		private static void ReadLanguageFile(LanguageFileParser languageFileParser, ProgramId progId)
		{
			for (UInt32 i = 1; i <= languageFileParser.ulResources; i++)
			{
				var value = languageFileParser.GetResourceString(i);
				// Resource strings are keyed by program ID number and 1-based resource index, and
				// stored under the file's locale.
				var key = new MapKey(progId.Number, i);
				ResourceManager.AddResource((int)languageFileParser.ulLocale, key, value);
			}
		}

		private void ReadFunctionalProfileFile(FunctionalProfileFileParser drfFileParser, Catalog catalog, ProgramId progId,
												UInt16 typeNumber)
		{
			// Type number 0 means every profile in the file; any other value reads just that one.
			if (typeNumber == 0)
			{
				for (UInt16 i = 1; i <= drfFileParser.numFPTs; i++)
				{
					ReadOneFpt(drfFileParser, catalog, i, progId);
				}
			}
			else
			{
				ReadOneFpt(drfFileParser, catalog, typeNumber, progId);
			}
		}

		private void ReadOneFpt(FunctionalProfileFileParser drfFileParser, Catalog catalog, UInt16 typeNumber,
								ProgramId progId)
		{
			var fpt = FptFactory.FptFromLdrf(catalog, drfFileParser, typeNumber, progId, (UInt16)catalog.Scope);

			// Profiles the factory returns as null are dropped without reporting anything.
			if (fpt != null)
			{
				// done to add property types that belong to the profile
				catalog.AddFpt(fpt);

				// add the Fpt to the ImportableTypes list in order to report it
				// in the import log and also to load it later in the LDB
				ImportableTypes.Add(
									new ImportableFpt(fpt.Name, fpt));
			}
		}
		#region OLD tools import
		private bool AlreadyInBuiltIn(ProgramId pProgId)
		{
			// The built-in list is fetched once and then reused. If the server returns no built-in
			// packages, the list stays empty and the query repeats on every call.
			if (mBuiltInDrfs.Count == 0)
			{
				// This is done only once since we get the built-in types names of the object server only once
				mBuiltInDrfs = GetBuiltInDrfs(operationContext, ServerPath);
			}

			string replacedProgId = pProgId.Name;

			// Package names on the server have no colons and are compared in upper case, so the
			// program ID name is normalized the same way.
			replacedProgId = replacedProgId.Replace(":", string.Empty).ToUpper(CultureInfo.InvariantCulture);

			return mBuiltInDrfs.Contains(replacedProgId);
		}

		private static IList<string> GetBuiltInDrfs(IOperationContext context, MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path serverPath)
		{
			var drfNames = new List<string>();
			// Retrieving packages from types path
			MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path typesPath = DrfHelper.OtmFullNameToPath(LonTypeConstants.LonTypesPath, serverPath);
			IList<IClientObject> packageObj = context.GetChildren<IClientObject>(typesPath, null, GetChildrenOptions.None);

			foreach (IPackageObject clientObject in packageObj)
			{
				var package = clientObject as Package;
				if (package != null)
				{
					var name = package.Name.ToUpper(CultureInfo.InvariantCulture);
					// This is because of the way  standard DRF types are created in object server
					if ((name.Length == 16) || name.Equals("STANDARD"))
						drfNames.Add(name);
				}
			}
			return drfNames;
		}

		/// <summary>
		///  Populates the catalogs from comL.
		///  That is read LNS and other majority types already in object server
		///  so that they can be re-used(linked) by new custom types that
		///  refer to them
		/// </summary>
		/// <param name="progId"></param>
		/// <param name="scope"></param>
		private void PopulateCatalogsFromComl(ProgramId progId, Scope scope)
		{
			// reduce the scope, get the new progId and populate a new catalog
			Scope tempScope = scope;
			string tempProgId = progId.ToString();
			// Walks down the scopes until Worldwide, loading each lower-scope catalog from the object
			// server. New custom types can then link to types that already exist there.
			while (tempScope != Scope.Worldwide)
			{
				tempScope = DrfHelper.DecreaseScope(tempScope);
				tempProgId = DrfHelper.GetScopedProgramId(tempProgId, tempScope);
				PopulateOneCatalogFromComl(new ProgramId(tempProgId), tempScope);
			}
		}

		private void PopulateOneCatalogFromComl(ProgramId progId, Scope scope)
		{
			// A catalog already in mCatalogs is not queried again, so each program ID and scope
			// pair is read from the server at most once per importer.
			if (GetCatalog(progId, scope) == null)
			{
				var comlFactory = new OtmCOMLFactoryOld();

				Catalog catalog = DrfManager.Instance.GetCatalog(progId, scope, false);
				Catalog otmCatalog = catalog;
				string programPackageName = LonTypeConstants.LonTypesPrefix + progId.Name;
				programPackageName = programPackageName.Replace(":", string.Empty);

				using (var mapTable = DrfHelper.GetMapTable(operationContext, ServerPath.ServerPath, programPackageName))
				{
					// query nvt type objects and add them in the nvt list
					IList<IInheritableType> nvtList = DrfHelper.GetPackageGrandchildrenOfType(operationContext, ServerPath.ServerPath,
																							programPackageName + ".nvt",
																							"lon.types.NVT");

					foreach (IObjectType nvtType in nvtList)
					{
						if (nvtType != null)
						{
							Nvt nvt = comlFactory.GetNvt(progId, nvtType, operationContext, ServerPath);

							if (nvt != null)
							{
								if (nvtType.FullName.StartsWith("lon.", StringComparison.Ordinal))
								{
									// Type names from object-server types whose full name starts
									// with "lon." lose their first seven characters before they
									// enter the catalog.
									nvt.TypeName = nvt.TypeName.Substring(7);
								}
								otmCatalog.AddNvt(nvt);
							}
						}
					}

					// query cpt type objects and add them in the cpt list
					IList<IInheritableType> cptList = DrfHelper.GetPackageGrandchildrenOfType(operationContext, ServerPath.ServerPath,
																							programPackageName + ".cpt",
																							"lon.types.CPT");

					foreach (IObjectType cptType in cptList)
					{
						if (cptType != null)
						{
							Cpt cpt = comlFactory.GetCpt(progId, cptType, operationContext, ServerPath);

							if (cpt != null)
							{
								if (cptType.FullName.StartsWith("lon.", StringComparison.Ordinal))
								{
									cpt.TypeName = cpt.TypeName.Substring(7);
								}
								otmCatalog.AddCpt(cpt);
							}
						}
					}

					// query enumeration type objects and add them in the enumerations list
					var enumList = DrfHelper.GetPackageChildrenOfType(operationContext, ServerPath.ServerPath,
																		programPackageName + ".enumerations",
																		"lon.pt.nvt.Enumeration");
					foreach (IPropertyType enumerationPropertyType in enumList)
					{
						if (enumerationPropertyType != null)
						{
							EnumerationType enumeration = OtmCOMLFactoryOld.GetEnumeration(progId, enumerationPropertyType);
							if (enumeration != null)
							{
								otmCatalog.AddEnumeration(enumeration);
							}
						}
					}

					mCatalogs.Add(otmCatalog);
				}
			}
		}

		private Catalog GetCatalog(ProgramId progId, Scope scope)
		{
			return mCatalogs.FirstOrDefault(catalog => catalog.ProgramId == progId && catalog.Scope == scope);
		}

		private Catalog GetImportedCatalog(ProgramId progId, Scope scope)
		{
			return mImportedCatalogs.FirstOrDefault(catalog => catalog.ProgramId == progId && catalog.Scope == scope);
		}
		#endregion
		/// <summary>
		/// Input order is kept within each group.
		/// </summary>
		private static IList<IImportableType> SortTypes(IEnumerable<IImportableType> importableTypes)
		{
			var propertyTypes = new List<IImportableType>();
			var otherTypes = new List<IImportableType>();

			foreach (IImportableType importableType in importableTypes)
			{
				if (importableType is ImportablePropertyType)
				{
					propertyTypes.Add(importableType);
				}
				else
				{
					otherTypes.Add(importableType);
				}
			}

			var distinctPropertyTypes = propertyTypes.Distinct().ToList();
			var distinctOtherTypes = otherTypes.Distinct().ToList();

			if (distinctPropertyTypes.Count != propertyTypes.Count || distinctOtherTypes.Count != otherTypes.Count)
			{
				// This will be hit if the IImportableType does not implement a proper Equals method
				Debugger.Break();
			}

			return propertyTypes.Union(otherTypes).ToList();
		}

		/// <summary>
		///  This method reads the DRF file's program id and version information
		///  it is used to query OBS for DRF format files.  This is used by the importer UI
		/// </summary>
		/// <param name="drfFile"></param>
		/// <param name="version"></param>
		/// <returns></returns>
		public string GetProgramId(string drfFile, out Version version)
		{
			version = null;
			// The extension is compared case-insensitively. Anything other than .enu, .typ or .fpt
			// is treated as a format file.
			string extension = System.IO.Path.GetExtension(drfFile).ToLowerInvariant();
			DrfFileType type;
			if (extension == ".enu")
			{
				type = DrfFileType.DrfFileTypeLanguage;
			}
			else if (extension == ".typ")
			{
				type = DrfFileType.DrfFileTypeType;
			}
			else if (extension == ".fpt")
			{
				type = DrfFileType.DrfFileTypeFunctionalProfile;
			}
			else
			{
				type = DrfFileType.DrfFileTypeFormat;
			}

			Int32 minorVer;
			Int32 majorVer;
			var drfImport = new DrfImport();
			string programId = drfImport.GetProgramId(drfFile, type, out majorVer, out minorVer);
			// The version is set only when a program ID was found; otherwise it stays null.
			if (programId != null)
			{
				version = new Version(majorVer, minorVer);
			}
			return programId;
		}
	}
}
