/*
 * Implements the importer contract on top of DrfImport. Load makes a new DrfImport on every call,
 * runs it on the directory, copies the keys of its loaded and skipped dictionaries into the public
 * lists, and returns its importable types. Clear forwards to the DrfImport from the latest Load
 * and does nothing before the first one. GetProgramId uses its own short-lived DrfImport, so it
 * does not touch the one kept by Load.
 */
using System;
using System.Collections.Generic;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class LonTypesImporter : ILonTypesImporter
    {
        /// <summary>
        /// Holds the DrfImport from the most recent Load; each Load replaces it.
        /// </summary>
        private DrfImport importer;

        #region [ILonTypesImporter Members]

        public IList<IImportableType> Load(string drfDirectory, IOperationContext context, Path serverPath, bool overrideBuiltInTypes)
        {
            importer = new DrfImport();
            importer.Load(drfDirectory, context, serverPath, overrideBuiltInTypes);

            // Only the dictionary keys are kept. Both lists stay null until Load has run.
            LoadedDrfList = new List<string>(importer.LoadedDrfList.Keys);
            SkippedDrfList = new List<string>(importer.SkippedDrfList.Keys);

            return importer.ImportableTypes;
        }

        public void Clear()
        {
            if (importer != null) importer.Clear();
        }

        /// <summary>
        /// The file type is chosen by extension, case-insensitively: .enu, .typ or .fpt, and
        /// anything else is read as a format file.
        /// </summary>
        public string GetProgramId(string drfFile, out Version version)
        {
            version = null;

            var ext = System.IO.Path.GetExtension(drfFile).ToLowerInvariant();
            DrfFileType type;
            if(ext == ".enu")
            {
                type = DrfFileType.DrfFileTypeLanguage;
            }
            else if(ext == ".typ")
            {
                type = DrfFileType.DrfFileTypeType;
            }
            else if(ext == ".fpt")
            {
                type = DrfFileType.DrfFileTypeFunctionalProfile;
            }
            else
            {
                type = DrfFileType.DrfFileTypeFormat;
            }

            string path = drfFile;
            int rev;
            int maj;
            var importer = new DrfImport();
            // rev becomes the Version's major part and maj its minor part; for example rev 3 and
            // maj 1 give version 3.1.
            var programId = importer.GetProgramId(path, type, out rev, out maj);
            // When no program ID is found, version stays null.
            if(programId != null)
            {
                version = new Version(rev,maj);
            }

            return programId;
        }
        #endregion

        public IList<string> LoadedDrfList { get; private set; }
        public IList<string> SkippedDrfList { get; private set; }
    }
}
