/*
 * Test subclass of DrfImport that loads a single type from a catalog file, so one type can be
 * loaded without importing the whole catalog. Each public method only fixes the DithType and calls
 * LoadOneType. LoadOneType opens a CatalogParser that is disposed when loading ends. It reads
 * every language file first, then reads the one requested file. A single dictionary is used as
 * both registry arguments throughout.
 */
using System.Collections.Generic;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Otm.OperationContext;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    public class DrfImporterTestHelper : DrfImport
    {
        public void LoadOneNvt(string catalogFilePath, IOperationContext context, Path serverPath, ushort fileNumber, ushort typeNumber)
        {
            LoadOneType(catalogFilePath, context, serverPath, fileNumber, typeNumber, DithType.DithNvt);
        }

        public void LoadOneCpt(string catalogFilePath, IOperationContext context, Path serverPath, ushort fileNumber, ushort typeNumber)
        {
            LoadOneType(catalogFilePath, context, serverPath, fileNumber, typeNumber, DithType.DithCpt);
        }

        public void LoadOneEnum(string catalogFilePath, IOperationContext context, Path serverPath, ushort fileNumber, ushort typeNumber)
        {
            LoadOneType(catalogFilePath, context, serverPath, fileNumber, typeNumber, DithType.DithEnum);
        }

        public void LoadOneFpt(string catalogFilePath, IOperationContext context, Path serverPath, ushort fileNumber, ushort typeNumber)
        {
            LoadOneType(catalogFilePath, context, serverPath, fileNumber, typeNumber, DithType.DithFpt);
        }

        private void LoadOneType(string catalogFilePath, IOperationContext context, Path serverPath, ushort fileNumber, ushort typeNumber, DithType type)
        {
            // The same dictionary is passed for both registry parameters of GetVersion and
            // ReadOneFile, so every entry those calls record ends up in one map.
            var registry = new Dictionary<string, string>();
            using (var parser = new CatalogParser(catalogFilePath))
            {
                // Language files are numbered from 1, and all of them are read before the
                // requested type. If numLangFiles is 0, the loop is skipped.
                for (ushort langFile = 1; langFile <= parser.numLangFiles; langFile++)
                {
                    GetVersion(parser, registry, registry, DrfFileType.DrfFileTypeLanguage, langFile);
                    // Language files are read with type number 0 and DithRecource, so no single
                    // type is selected from them.
                    ReadOneFile(parser, DrfFileType.DrfFileTypeLanguage, context, serverPath, langFile, registry, registry, 0, DithType.DithRecource, false);
                }

                // A functional profile is read from the functional profile file without a
                // GetVersion call first. The other kinds are read from the type file after
                // GetVersion.
                if (type == DithType.DithFpt)
                {
                    ReadOneFile(parser, DrfFileType.DrfFileTypeFunctionalProfile, context, serverPath, fileNumber, registry, registry, typeNumber, type, false);
                }
                else
                {
                    GetVersion(parser, registry, registry, DrfFileType.DrfFileTypeType, fileNumber);
                    ReadOneFile(parser, DrfFileType.DrfFileTypeType, context, serverPath, fileNumber, registry, registry, typeNumber, type, false);
                }
            }
        }
    }
}
