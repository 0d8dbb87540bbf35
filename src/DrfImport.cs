using System;
using System.Collections.Generic;
using System.Globalization;

using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.Common;
using MELSALIO.WorkStation.Lon.DrfImporterOld.Factories;
using MELSALIO.WorkStation.Lon.DrfImporterOld.Format;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.OperationContext.Options;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    /// <summary>
    /// Reads a .lns file and import the objects in it.
    /// </summary>
    public class DrfImport
    {
        private readonly IList<Catalog> mCatalogs;
        private readonly IList<Catalog> mImportedCatalogs;

        // for detecting skip list
        private IList<string> mBuiltInDrfs;

        // The list of imported objects
        public IList<IImportableType> ImportableTypes { get; private set; }

        public IDictionary<string, string> LoadedDrfList { get; private set; }

        public IDictionary<string, string> SkippedDrfList { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DrfImport"/> class. 
        /// </summary>
        public DrfImport()
        {
            // The DRF manager is initialized with an empty NVT loader, so no types are preloaded
            // before import.
            DrfManager.Initialize(new EmptyNVTLoader());  
            ImportableTypes = new List<IImportableType>();
            mBuiltInDrfs = new List<string>();
            LoadedDrfList = new Dictionary<string, string>();
            SkippedDrfList = new Dictionary<string, string>();
            mCatalogs = new List<Catalog>();
            mImportedCatalogs = new List<Catalog>();
            // The factory's shared list is pointed at this instance, so the most recently
            // constructed importer receives the entries the factory adds.
            FieldFactory.ImportableTypes = ImportableTypes;
            // The field cache is static, so creating an importer resets the cache for the whole
            // process.
            FieldCache.Clear();
        }

        /// <summary>
        /// LON types are not handled as a database item. Instead, it is
        /// loaded from the following sources:
        /// a.	The LON DRF importer.  This is always enabled for file types the user can import the content of into the system.
        /// This importer is always on; it is not turned on or off at run-time.  The import implicitly
        /// imports lon types from fixed files at init and from source client imports.
        /// b.	The LON type loader.   
        /// When the LON DRF importer imports LDRF Type Layer definitions from external LDRF 
        /// files (e.g. *.ldrf) it will overwrite those built-in (Standard) with the same identifier.
        /// To ensure that the built-in types  (i.e fixed LON type definitions) are never
        /// overwritten, in this case, the LON DRF importer checks the database to see 
        /// if the LON type exists in catalog ‘Standard’.  If the type exists in the 'Standard' 
        /// catalog, it is never overwritten by any types loaded from the drf files at run-time.  
        /// The LON DRF importer takes a single input argument (e.g. Overwrite builtin type)
        /// </summary>        
        public void Load(string catalogFilePath, IOperationContext context, Path serverPath, bool overrideBuiltInTypes)
        {
            var versions = new Dictionary<string, string>();
            var programIDs = new Dictionary<string, string>();

            // Open the catalog file, get the information and the ldrf's

            using (var catalogParser = new CatalogParser(catalogFilePath))
            {
                // The resource and format managers are global. Clearing them here means that only
                // one catalog file's content is held at a time.
                ResourceManager.Clear();
                FormatManager.Clear();
                // The order is a requirement. Language files have to be read first so that
                // resources exist, and they must also register versions and program ids before
                // format files look up programIds by file name. Type files come before functional
                // profiles, which refer to them.
                for (ushort fileNumber = 1; fileNumber <= catalogParser.numLangFiles; fileNumber++)
                {
                    GetVersion(catalogParser, versions, programIDs, DrfFileType.DrfFileTypeLanguage, fileNumber);
                    ReadOneFile(catalogParser, DrfFileType.DrfFileTypeLanguage, context, serverPath, fileNumber, versions, programIDs, overrideBuiltInTypes);
                }

                for (ushort fileNumber = 1; fileNumber <= catalogParser.numFormatFiles; fileNumber++)
                {
                    ReadOneFile(catalogParser, DrfFileType.DrfFileTypeFormat, context, serverPath, fileNumber, versions, programIDs, overrideBuiltInTypes);
                }

                for (ushort fileNumber = 1; fileNumber <= catalogParser.numTypeFiles; fileNumber++)
                {
                    GetVersion(catalogParser, versions, programIDs, DrfFileType.DrfFileTypeType, fileNumber);
                    ReadOneFile(catalogParser, DrfFileType.DrfFileTypeType, context, serverPath, fileNumber, versions, programIDs, overrideBuiltInTypes);
                }

                for (ushort fileNumber = 1; fileNumber <= catalogParser.numFPTFiles; fileNumber++)
                {
                    ReadOneFile(catalogParser, DrfFileType.DrfFileTypeFunctionalProfile, context, serverPath, fileNumber, versions, programIDs, overrideBuiltInTypes);
                }
            }
        }

        /// <summary>
        /// Clears the catalog from the Catalog manager.
        /// </summary>
        public void Clear()
        {
            DrfManager.Instance.Clear();
        }

        /// <summary>
        /// Gets the Program Id from given drf file.
        /// </summary>
        /// <param name="drfFile">The drf file path.</param>
        /// <param name="fileType">The file type</param>
        /// <param name="majorDataVersion">The major data version.</param>
        /// <param name="minorDataVersion">The minor data version.</param>
        /// <returns>The Program Id.</returns>
        public string GetProgramId(string drfFile, DrfFileType fileType, out int majorDataVersion, out int minorDataVersion)
        {
            var programIdParser = new ProgramIdParser();
            string programId = programIdParser.GetProgramId(drfFile, fileType);
            majorDataVersion = programIdParser.majorDataVer;
            minorDataVersion = programIdParser.minorDataVer;

            return programId;
        }

        /// <summary>
        /// Reads the content of one .drf file in a given catalog at a given file number.
        /// </summary>
        protected void ReadOneFile(CatalogParser catalogParser, DrfFileType fileType, IOperationContext context, Path serverPath, ushort fileNumber, Dictionary<string, string> versions, Dictionary<string, string> programIds, bool overrideBuiltInTypes)
        {
            ReadOneFile(catalogParser, fileType, context, serverPath, fileNumber, versions, programIds, 0, DithType.DithUndefined, overrideBuiltInTypes);
        }

        /// <summary>
        /// Reads the content of one .drf file in a given catalog at a given file number.
        /// </summary>
        protected void ReadOneFile(CatalogParser catalogParser, DrfFileType fileType, IOperationContext context, Path serverPath, ushort fileNumber, Dictionary<string, string> versions, Dictionary<string, string> programIds, ushort typeNumber, DithType type, bool overrideBuiltInTypes)
        {
            // When ubMatchScope is below 3, no truncation runs and this stays all zeroes, so every
            // such file maps to the same program id.
            byte[] scopedProgramId = new byte[8];
            int[] truncation = { 0, 0, 0, 3, 5, 7, 8 };

            Catalog catalog = null;

            using (DrfFileParser file = catalogParser.GetFile(fileType, fileNumber))
            {
                file.sFileName = file.sFileName.Trim().TrimEnd('\0');

                // Start by doing a series of read at the file level.  
                // Most of fields are used for scoping
                // The pProgID is one of them

                if (file.ubMatchScope >= 3)
                {
                    // Truncating based on ubMatchScope, if supported
                    for (int i = 0; i++ < 8;)
                    {
                        // Only the first truncation[ubMatchScope] bytes of pProgID are kept and
                        // the rest are zeroed. For example, ubMatchScope 3 keeps bytes 1 to 3,
                        // scope 4 keeps 5, scope 5 keeps 7 and scope 6 keeps all 8. A scope above
                        // 6 would index past the table.
                        if (i > truncation[(int)file.ubMatchScope])
                        {
                            scopedProgramId[i - 1] = 0;
                        }
                        else
                        {
                            scopedProgramId[i - 1] = file.pProgID[i - 1];
                        }
                    }
                }

                // This has to be built exactly as GetVersion builds it, because the version
                // lookups below use progId.ToString() as the key.
                var progId = new ProgramId(scopedProgramId);
                string resolvedProgramId;
                string resolvedVersion;

                // Format files resolve their program id by file name, through the map GetVersion
                // filled from the language and type files. A format file with no language or type
                // file of the same base name has no program id and is not read.
                if (fileType == DrfFileType.DrfFileTypeFormat)
                {
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(file.sFileName);
                    if (!programIds.ContainsKey(fileName))
                    {
                        return;
                    }
                    resolvedProgramId = programIds[fileName];
                    resolvedVersion = "v" + versions[resolvedProgramId];
                }
                else
                {
                    resolvedProgramId = progId.ToString();
                    // This throws KeyNotFoundException if GetVersion never saw this program id.
                    // Functional profile files get no GetVersion pass in Load, so they rely on a
                    // type or language file with the same scoped id.
                    resolvedVersion = "v" + versions[progId.ToString()];
                }

                // The built-in check runs before any catalog is touched. A skipped file is only
                // recorded and not read.
                if (!overrideBuiltInTypes && AlreadyInBuiltIn(progId, context, serverPath))
                {
                    if (!SkippedDrfList.ContainsKey(resolvedProgramId))
                    {
                        SkippedDrfList.Add(resolvedProgramId, resolvedProgramId);
                    }
                    return;
                }
                else
                {
                    if (!LoadedDrfList.ContainsKey(resolvedProgramId))
                    {
                        LoadedDrfList.Add(resolvedProgramId, resolvedProgramId);
                    }

                    Scope scope = (Scope)file.ubMatchScope;


                    // A catalog is cleared only the first time it is imported during this run.
                    // Later files with the same id and scope add to it and do not wipe what
                    // earlier files loaded.
                    if (GetImportedCatalog(progId, scope) == null)
                    {
                        catalog = DrfManager.Instance.GetCatalog(progId, scope, false);
                        catalog.Clear();
                        mImportedCatalogs.Add(catalog);

                        // The catalog may already be in mCatalogs from an earlier parent-scope
                        // fill, and GetCatalog prevents adding it twice.
                        if (GetCatalog(progId, scope) == null)
                        {
                            mCatalogs.Add(catalog);
                        }
                    }
                    else
                    {
                        catalog = GetImportedCatalog(progId, scope);
                    }

                    // Every parent scope up to Worldwide is filled from the stored object model,
                    // so types from outer scopes can be resolved while this file is read.
                    PopulateCatalogsFromComl(progId, scope, context, serverPath);
                }

                // versions is empty only if no language or type file was in the catalog.
                if (versions.Count > 0)
                {
                    DrfBlueprintFactory drfBlueprintFactory = new DrfBlueprintFactory();

                    switch (fileType)
                    {
                        case DrfFileType.DrfFileTypeType:
                            ReadTypeFile((TypeFileParser)file, catalog, progId, type, typeNumber);
                            drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeType, file.sFileName, resolvedProgramId, resolvedVersion, context, serverPath);
                            break;
                        case DrfFileType.DrfFileTypeLanguage:
                            ReadLanguageFile((LanguageFileParser)file, progId);
                            drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeLanguage, file.sFileName, resolvedProgramId, resolvedVersion, context, serverPath);
                            break;
                        case DrfFileType.DrfFileTypeFunctionalProfile:
                            ReadFunctionalProfileFile((FunctionalProfileFileParser)file, catalog, progId, typeNumber);
                            drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeFunctionalProfile, file.sFileName, resolvedProgramId, resolvedVersion, context, serverPath);
                            break;
                        case DrfFileType.DrfFileTypeFormat:
                            ReadFormatFile(progId, file.sFileName);
                            string fileName = System.IO.Path.GetFileNameWithoutExtension(file.sFileName);
                            if (string.IsNullOrEmpty(fileName))
                            {
                                // The return leaves the using block, so the parser is still
                                // disposed.
                                return;
                            }
                            if (programIds.ContainsKey(fileName))
                            {
                                string formatProgId = programIds[fileName];
                                string formatVersion = "v" + versions[formatProgId];
                                drfBlueprintFactory.CreateDrfBlueprint(DrfFileType.DrfFileTypeFormat, file.sFileName, programIds[fileName], formatVersion, context, serverPath);
                            }

                            break;
                    }
                }
            }
        }

        protected static void GetVersion(CatalogParser catalogParser, Dictionary<string, string> versions, Dictionary<string, string> programIDs, DrfFileType fileType, ushort fileNumber)
        {
            byte[] scopedProgramId = new byte[8];
            int[] truncation = { 0, 0, 0, 3, 5, 7, 8 };

            using (DrfFileParser file = catalogParser.GetFile(fileType, fileNumber))
            {
                // Start by doing a series of read at the file level.  
                // Most of fields are used for scoping
                // The pProgID is one of them

                if (file.ubMatchScope >= 3)
                {
                    // Truncating based on ubMatchScope, if supported
                    for (int i = 0; i++ < 8;)
                    {
                        if (i > truncation[(int)file.ubMatchScope])
                        {
                            scopedProgramId[i - 1] = 0;
                        }
                        else
                        {
                            scopedProgramId[i - 1] = file.pProgID[i - 1];
                        }
                    }
                }

                var programId = new ProgramId(scopedProgramId);

                if (!versions.ContainsKey(programId.ToString()))
                {
                    // The version is the major and minor number joined by an underscore, for
                    // example 3_12. The first file seen for a program id wins.
                    string version = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", file.usMajor, file.ubMinor);
                    versions[programId.ToString()] = version;
                }

                string fileName = System.IO.Path.GetFileNameWithoutExtension(file.sFileName);
                if (!string.IsNullOrEmpty(fileName))
                {
                    // The first program id recorded for a base file name is kept, and later
                    // duplicates are ignored.
                    if (!programIDs.ContainsKey(fileName))
                    {
                        programIDs[fileName] = programId.ToString();
                    }
                }
            }
        }

        private static void ReadHeaderInfo(DrfFileParser drfFileParser, Catalog catalog)
        {
            // All type and language files contain header information about
            // description, creator and URL
            catalog.SetInformation(drfFileParser.psDescription, drfFileParser.psCreator, drfFileParser.psUrl);
        }

        /// <summary>
        /// Does the reading of the content of the type files.
        /// </summary>
        private void ReadTypeFile(TypeFileParser typeFileParser, Catalog catalog, ProgramId progId, DithType type, ushort typeNumber)
        {
            ReadHeaderInfo(typeFileParser, catalog);
            ushort i;
            switch (type)
            {
                case DithType.DithEnum:
                    ReadOneEnumeration(typeFileParser, catalog, typeNumber);
                    break;
                case DithType.DithNvt:
                    ReadOneNvtType(typeFileParser, catalog, typeNumber, progId);
                    break;
                case DithType.DithCpt:
                    ReadOneCptType(typeFileParser, catalog, typeNumber, progId);
                    break;

                case DithType.DithUndefined:
                    for (i = 1; i <= typeFileParser.numEnumSets; i++)
                    {
                        ReadOneEnumeration(typeFileParser, catalog, i);
                    }

                    for (i = 1; i <= typeFileParser.numNVTs; i++)
                    {
                        ReadOneNvtType(typeFileParser, catalog, i, progId);
                    }

                    for (i = 1; i <= typeFileParser.numCPTs; i++)
                    {
                        ReadOneCptType(typeFileParser, catalog, i, progId);
                    }

                    break;
            }
        }

        private void ReadOneNvtType(TypeFileParser typeFileParser, Catalog catalog, ushort typeNumber, ProgramId progId)
        {
            using (NVTParser nvtParser = typeFileParser.GetNVT(typeNumber))
            {
                if (!nvtParser.valid)
                {
                    // that can never happen, but it might be different
                    // in future versions of ldrf!   
                    return;
                }

                var nvt = NvtFactory.NvtFromLdrf(nvtParser, catalog, typeNumber, (ushort)catalog.Scope, progId);
                var importableNVT = new ImportableNvt(nvt.Name, nvt);
                ImportableTypes.Add(importableNVT);
                catalog.AddNvt(nvt);
            }
        }

        private void ReadOneCptType(TypeFileParser typeFileParser, Catalog catalog, ushort typeNumber, ProgramId progId)
        {
            using (CPTParser cptParser = typeFileParser.GetCPT(typeNumber))
            {
                if (!cptParser.valid)
                {
                    // that can never happen, but it might be different
                    // in future versions of .ldrf!   
                    return;
                }

                // The converter endianness is process-wide. CPT init, min and max bytes are
                // formatted big-endian, and the finally block restores the caller's setting even
                // when the factory throws.
                bool wasLittleEndian = HexStringConverter.IsLittleEndian;
                HexStringConverter.IsLittleEndian = false;

                try
                {
                    string init = string.Empty;
                    string minimum = string.Empty;
                    string maximum = string.Empty;

                    if (cptParser.init != null)
                    {
                        init = HexStringConverter.ToHexString("0x", cptParser.init);
                    }

                    if (cptParser.min != null)
                    {
                        minimum = HexStringConverter.ToHexString("0x", cptParser.min);
                    }

                    if (cptParser.max != null)
                    {
                        maximum = HexStringConverter.ToHexString("0x", cptParser.max);
                    }

                    // Null init, min or max values become empty strings and never null.
                    string defaultValue = init;
                    string maximumValue = maximum;
                    string minimumValue = minimum;

                    Cpt cpt = CptFactory.CptFromLdrf(cptParser, catalog, typeNumber, (ushort)catalog.Scope, progId, defaultValue, minimumValue, maximumValue, cptParser.inheritable);
                    var importableCPT = new ImportableCpt(cpt.Name, cpt);
                    ImportableTypes.Add(importableCPT);
                    catalog.AddCpt(cpt);
                }
                finally
                {
                    HexStringConverter.IsLittleEndian = wasLittleEndian;
                }
            }
        }

        private void ReadOneEnumeration(TypeFileParser typeFileParser, Catalog catalog, ushort typeNumber)
        {
            EnumerationParser enumerationParser = typeFileParser.GetEnumeration(typeNumber);
            if (!enumerationParser.valid)
            {
                return;
            }

            string tag = enumerationParser.tag;

            // The enumeration's file name is passed as the default value argument.
            string defaultValue = enumerationParser.fileName;

            EnumerationType enumeration = catalog.GetOrCreateEnumeration(typeNumber, tag, defaultValue);
            ImportableTypes.Add(new ImportableEnumeration(enumeration.Name, enumeration));
            // Enumeration member indices run from 1 through memberCount inclusive.
            for (ushort j = 1; j <= enumerationParser.memberCount; j++)
            {
                var member = enumerationParser.GetEnumMemberNameByIndex(j);
                enumeration.AddEnumerationValue((int)member.value, member.memberName);
            }
        }

        /// <summary>
        /// Does the reading of the content of the language files.
        /// </summary>
        private static void ReadLanguageFile(LanguageFileParser languageFileParser, ProgramId progId)
        {
            // Reads all resources (Strings and [names] of  enumeration elements) from the file, and 
            // puts them into the resource manager. They are not scoped.

            for (uint i = 1; i <= languageFileParser.ulResources; i++)
            {
                string resource = languageFileParser.GetResourceString(i);
                // Resources are keyed by program number and 1-based index, and they are stored per
                // locale.
                var key = new MapKey(progId.Number, i);
                ResourceManager.AddResource((int)languageFileParser.ulLocale, key, resource);
            }
        }

        private void ReadFunctionalProfileFile(FunctionalProfileFileParser drfFileParser, Catalog catalog, ProgramId progId, ushort typeNumber)
        {
            // A typeNumber of 0 means every profile in the file is read, and any other value reads
            // only that profile.
            if (typeNumber == 0)
            {
                for (ushort fileNumber = 1; fileNumber <= drfFileParser.numFPTs; fileNumber++)
                {
                    ReadOneFpt(drfFileParser, catalog, fileNumber, progId);
                }
            }
            else
            {
                ReadOneFpt(drfFileParser, catalog, typeNumber, progId);
            }
        }

        private void ReadOneFpt(FunctionalProfileFileParser drfFileParser, Catalog catalog, ushort typeNumber, ProgramId progId)
        {
            var importableFPT = FptFactory.FptFromLdrf(catalog, drfFileParser, typeNumber, progId, (ushort)catalog.Scope);
            // When the factory returns null, the profile is left out of both the catalog and
            // ImportableTypes.
            if (importableFPT != null)
            {
                catalog.AddFpt(importableFPT);
                ImportableTypes.Add(new ImportableFpt(importableFPT.Name, importableFPT));
            }
        }

        private bool AlreadyInBuiltIn(ProgramId pProgId, IOperationContext context, Path serverPath)
        {
            // The built-in list is fetched lazily and cached. If the server has no matching
            // packages, the list stays empty and is fetched again on every call.
            if (mBuiltInDrfs.Count == 0)
            {
                mBuiltInDrfs = GetBuiltInDrfs(context, serverPath);
            }

            string otmName = pProgId.Name;
            // The program id name has its colons removed and is upper-cased invariantly, so it
            // matches the package names collected by GetBuiltInDrfs.
            otmName = otmName.Replace(":", string.Empty).ToUpper(CultureInfo.InvariantCulture);

            // Find the drf base on the 16-digit op code in the name of the lon.type package
            if (mBuiltInDrfs.Contains(otmName))
            {
                return true;
            }

            return false;
        }

        private static IList<string> GetBuiltInDrfs(IOperationContext context, Path serverPath)
        {
            IList<string> builtInDrfs = new List<string>();

            Path lonTypeRoot = DrfHelper.OtmFullNameToPath(LonTypeConstants.LonTypesPath, serverPath);
            IList<IClientObject> allChildren = context.GetChildren<IClientObject>(lonTypeRoot, null, GetChildrenOptions.None);

            // The foreach casts each child to IPackageObject, so a child that does not implement
            // it throws InvalidCastException.
            foreach (IPackageObject item in allChildren)
            {
                var package = item as Package;
                if (package != null)
                {
                    var name = package.Name.ToUpper(CultureInfo.InvariantCulture);
                    // Only packages with a 16-character name or the name STANDARD count as
                    // built-in.
                    if (name.Length == 16 || name.Equals("STANDARD"))
                    {
                        builtInDrfs.Add(name);
                    }
                }
            }

            return builtInDrfs;
        }

        private void PopulateCatalogsFromComl(ProgramId progId, Scope scope, IOperationContext context, Path serverPath)
        {
            Scope scopeToGet = scope;
            string resolvedProgramId = progId.ToString();

            // This walks outward one scope at a time, rescoping the program id at each step, until
            // Worldwide has been filled.
            while (scopeToGet != Scope.Worldwide)
            {
                scopeToGet = DrfHelper.DecreaseScope(scopeToGet);
                resolvedProgramId = DrfHelper.GetScopedProgramId(resolvedProgramId, scopeToGet);
                PopulateOneCatalogFromComl(new ProgramId(resolvedProgramId), scopeToGet, context, serverPath);
            }
        }

        private void PopulateOneCatalogFromComl(ProgramId progId, Scope scope, IOperationContext context, Path serverPath)
        {
            // A catalog already present, whether it was imported or filled earlier, is not
            // reloaded from the object model.
            if (GetCatalog(progId, scope) == null)
            {
                var otmFactory = new OtmCOMLFactoryOld();
                Catalog catalogToFill = DrfManager.Instance.GetCatalog(progId, scope, false);
                Catalog tempCatalog = catalogToFill;

                // append namespace to the identifier of a type
                string nvtHead = LonTypeConstants.LonTypesPrefix;

                // add head of namespace to current identifier
                string otmRootScopedProgId = nvtHead + progId.Name;
                otmRootScopedProgId = otmRootScopedProgId.Replace(":", string.Empty);

                // nvt (optional, we include standard types)
                var matchedElements = DrfHelper.GetPackageGrandchildrenOfType(context, serverPath.ServerPath, otmRootScopedProgId + ".nvt", "lon.types.NVT");
                foreach (IObjectType item in matchedElements)
                {
                    if (item != null)
                    {
                        Nvt nvt = otmFactory.GetNvt(progId, item, (IWriteOperationContext)context, serverPath);

                        if (nvt != null)
                        {
                            // Names under the lon. namespace have their first 7 characters dropped
                            // from the type name. This assumes the type name carries a 7-character
                            // prefix.
                            if (item.FullName.StartsWith("lon.", StringComparison.Ordinal))
                            {
                                nvt.TypeName = nvt.TypeName.Substring(7);
                            }

                            tempCatalog.AddNvt(nvt);
                        }
                    }
                }

                // cpt (optional)
                matchedElements = DrfHelper.GetPackageGrandchildrenOfType(context, serverPath.ServerPath, otmRootScopedProgId + ".cpt", "lon.types.CPT");
                foreach (IObjectType item in matchedElements)
                {
                    if (item != null)
                    {
                        Cpt cpt = otmFactory.GetCpt(progId, item, (IWriteOperationContext)context, serverPath);

                        if (cpt != null)
                        {
                            if (item.FullName.StartsWith("lon.", StringComparison.Ordinal))
                            {
                                cpt.TypeName = cpt.TypeName.Substring(7);
                            }

                            tempCatalog.AddCpt(cpt);
                        }
                    }
                }

                // enum (optional)
                matchedElements = DrfHelper.GetPackageChildrenOfType(context, serverPath.ServerPath, otmRootScopedProgId + ".enumerations", "lon.pt.nvt.Enumeration");
                foreach (IPropertyType item in matchedElements)
                {
                    if (item != null)
                    {
                        EnumerationType enumeration = OtmCOMLFactoryOld.GetEnumeration(progId, item);
                        if (enumeration != null)
                        {
                            tempCatalog.AddEnumeration(enumeration);
                        }
                    }
                }

                // The filled catalog is recorded so that later files with the same id and scope
                // skip this lookup.
                mCatalogs.Add(tempCatalog);
            }
        }

        private Catalog GetCatalog(ProgramId progId, Scope scope)
        {
            foreach (Catalog item in mCatalogs)
            {
                // The match needs both the program id and the scope, so one id can have separate
                // catalogs for each scope.
                if (item.ProgramId == progId && item.Scope == scope)
                {
                    return item;
                }
            }

            return null;
        }

        private Catalog GetImportedCatalog(ProgramId progId, Scope scope)
        {
            // Only catalogs created from imported files are searched, not those filled from the
            // object model.
            foreach (Catalog item in mImportedCatalogs)
            {
                if (item.ProgramId == progId && item.Scope == scope)
                {
                    return item;
                }
            }

            return null;
        }

        private void ReadFormatFile(ProgramId programId, string filePath)
        {
            var drfFormat = new DrfFormat(programId, filePath);
            // The formats are registered only when parsing succeeds, and are otherwise dropped
            // without notice.
            if (drfFormat.Parse())
            {
                FormatManager.AddFormats(programId.Name, drfFormat);
            }
        }
    }
}
