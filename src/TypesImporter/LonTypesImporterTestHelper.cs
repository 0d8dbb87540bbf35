/*
 * Wraps DrfImporterTestHelper for tests that import a single type. Each LoadOne method takes the
 * directory part of the given DRF path, initializes the global DrfManager with an EmptyNVTLoader,
 * loads the type chosen by file number and type number, and returns the importer's importable
 * types. Any exception is rethrown as a DrfImportException whose message names the kind, the path
 * and both numbers, with the original exception kept as the inner one. Clear is static and clears
 * the shared DrfManager instance, not anything this object holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm.OperationContext;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class LonTypesImporterTestHelper
    {
        /// <summary>
        /// The same importer serves every LoadOne call made on this object.
        /// </summary>
        private readonly DrfImporterTestHelper importer;

        public LonTypesImporterTestHelper()
        {
            importer = new DrfImporterTestHelper();
        }

        public IList<IImportableType> LoadOneNvt(string drfPath, IOperationContext context, Path serverPath, 
            ushort fileNumber, ushort typeNumber)
        {
            try
            {
                // Only the directory is passed on; for example C:\drf\a.fmt becomes C:\drf, and
                // the two numbers select the type.
                var drfDirectory = System.IO.Path.GetDirectoryName(drfPath);
                // DrfManager is initialized at the start of every call, so a LoadOne call does not
                // depend on an earlier call having initialized it.
                DrfManager.Initialize(new EmptyNVTLoader());
                importer.LoadOneNvt(drfDirectory, context, serverPath, fileNumber, typeNumber);
                return importer.ImportableTypes;
            }
            catch (Exception exception)
            {
                // Callers see a single exception type while the inner exception keeps the real
                // failure. The invariant culture formats the numbers the same way on every
                // machine.
                throw new DrfImportException(string.Format(CultureInfo.InvariantCulture, "Failed to load NVT; Drf path: {0}, File number: {1}, Type number: {2}",
                    drfPath, fileNumber, typeNumber), exception);
            }
        }

        public IList<IImportableType> LoadOneCpt(string drfPath, IOperationContext context, Path serverPath, 
            ushort fileNumber, ushort typeNumber)
        {
            try
            {
                var drfDirectory = System.IO.Path.GetDirectoryName(drfPath);
                DrfManager.Initialize(new EmptyNVTLoader());
                importer.LoadOneCpt(drfDirectory, context, serverPath, fileNumber, typeNumber);
                return importer.ImportableTypes;
            }
            catch (Exception exception)
            {
                throw new DrfImportException(string.Format(CultureInfo.InvariantCulture, "Failed to load CPT; Drf path: {0}, File number: {1}, Type number: {2}",
                    drfPath, fileNumber, typeNumber), exception);
            }
        }

        public IList<IImportableType> LoadOneEnum(string drfPath, IOperationContext context, Path serverPath, 
            ushort fileNumber, ushort typeNumber)
        {
            try
            {
                var drfDirectory = System.IO.Path.GetDirectoryName(drfPath);
                DrfManager.Initialize(new EmptyNVTLoader());
                importer.LoadOneEnum(drfDirectory, context, serverPath, fileNumber, typeNumber);
                return importer.ImportableTypes;
            }
            catch (Exception exception)
            {
                throw new DrfImportException(string.Format(CultureInfo.InvariantCulture, "Failed to load enum; Drf path: {0}, File number: {1}, Type number: {2}",
                    drfPath, fileNumber, typeNumber), exception);
            }
        }

        public IList<IImportableType> LoadOneFpt(string drfPath, IOperationContext context, Path serverPath, 
            ushort fileNumber, ushort typeNumber)
        {
            try
            {
                var drfDirectory = System.IO.Path.GetDirectoryName(drfPath);
                DrfManager.Initialize(new EmptyNVTLoader());
                importer.LoadOneFpt(drfDirectory, context, serverPath, fileNumber, typeNumber);
                return importer.ImportableTypes;
            }
            catch (Exception exception)
            {
                throw new DrfImportException(string.Format(CultureInfo.InvariantCulture, "Failed to load FPT; Drf path: {0}, File number: {1}, Type number: {2}",
                    drfPath, fileNumber, typeNumber), exception);
            }
        }

        /// <summary>
        /// This method is static because it acts on DrfManager.Instance, not on this helper's
        /// importer.
        /// </summary>
        public static void Clear()
        {
            DrfManager.Instance.Clear();
        }
    }
}
