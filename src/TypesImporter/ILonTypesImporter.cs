/*
 * Declares the importer that loads the importable types from a directory of DRF files, lists the
 * files it loaded or skipped, and reads a single file's program ID and version.
 */
using System.Collections.Generic;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public interface ILonTypesImporter
    {
        IList<IImportableType> Load(string drfDirectory, IOperationContext context, Path serverPath, bool overrideBuiltInTypes);
        void Clear();
        string GetProgramId(string drfFile, out System.Version version);
        IList<string> LoadedDrfList { get; }
        IList<string> SkippedDrfList { get; }
    }
}
