/*
 * Imports a configuration property type (CPT) as an object type. It first runs the NVT import with
 * the CPT base type, then adds the CPT's default, minimum, maximum and inherited settings. When
 * the CPT points at a referenced NVT, it looks that NVT up in the catalog for the referenced scope
 * and stores the NVT's name and type on the object type.
 */
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class ImportableCpt : ImportableNvt
    {
        public ImportableCpt(string name, Cpt cpt)
            : base(name, cpt)
        {
        }

        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path serverPath)
        {
            importedType = null;
            message = null;
            // Runs the six-argument ImportableNvt overload, which either reuses the known object
            // type or creates one derived from the CPT base type; importedType and message are
            // filled there, so the two null assignments above only satisfy the out rules.
            var result = Import(operationContext, knownTypes, out importedType, out message, serverPath, LonTypeConstants.LonTypesCpt);
            var objectType = (IObjectType)importedType;
            // The inherited nvt field holds the Cpt given to the constructor, so this cast
            // recovers the CPT-specific values.
            var cpt = (Cpt)nvt;
            if (objectType != null && cpt != null)
            {
                // Only DefaultValue is made read-only after it is set; the minimum and maximum
                // properties stay editable.
                var valueProp = SetProperty(objectType, "DefaultValue", cpt.DefaultValue, string.Empty, "BASIC", "Values");
                if (valueProp != null)
                {
                    valueProp.IsReadOnly = true;
                }
                SetProperty(objectType, "MinimumValue", cpt.MinValue, string.Empty, "BASIC", "Values");
                SetProperty(objectType, "MaximumValue", cpt.MaxValue, string.Empty, "BASIC", "Values");
                // The inherited flag is stored as the text "1" or "0", not as a boolean.
                SetProperty(objectType, "Inherited", cpt.IsInherited ? "1" : "0", string.Empty, "BASIC", "CPTSettings");

                // An index of zero or less means the CPT references no NVT, so the DRF reference
                // properties are not written.
                if (cpt.ReferenceNvtIndex > 0)
                {
                    var referenceScope = (Scope)cpt.ReferenceNvtScope;
                    var programId = cpt.Catalog.ProgramId;
                    // The catalog's program id is rewritten for the reference scope before the
                    // catalog for that scope is fetched from the DrfManager singleton.
                    var scopedProgramId = new ProgramId(DrfHelper.GetScopedProgramId(programId.ToString(), referenceScope));
                    var referenceCatalog = Lon.LonTypesLibrary.Types.DrfManager.Instance.GetCatalog(scopedProgramId, referenceScope, false);
                    var referenceNvt = referenceCatalog.GetNvt(cpt.ReferenceNvtIndex);

                    // When the referenced index is not in that catalog, the reference properties
                    // are skipped and the import still succeeds.
                    if (referenceNvt != null)
                    {
                        var name = referenceNvt.Name;
                        var networkDataType = referenceNvt.TypeName;

                        SetProperty(objectType, "ReferenceNvtName", name, string.Empty, "BASIC", "DRF");
                        SetProperty(objectType, "ReferenceNvtType", networkDataType, string.Empty, "BASIC", "DRF");

                    }
                }
                
            }
            // The result of the base NVT import is returned unchanged; the CPT-specific steps
            // above never change it.
            return result;
        }
    }
}
