/*
 * Imports an NVT field that refers to an enumeration, as an object type derived from the LON
 * enumeration base type. It reuses the known type or creates and registers a new one, then sets
 * its names, its default property and a fixed network data type. It finds the referenced
 * enumeration in the catalog for the reference's scope. When that enumeration is found, it adds a
 * read-only DefaultValue property and a "Value" variable, both typed with the enumeration's type
 * name. The variable's runtime flags are set to fixed values.
 */
using System;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class ImportableEnumerationReference : ImportableType
    {
        private readonly EnumerationReference enumerationReference;

        public ImportableEnumerationReference(string name, EnumerationReference enumerationReference)
            : base(name)
        {
            this.enumerationReference = enumerationReference;
        }

        public override bool IsRemoved()
        {
            // The reference also counts as removed when the NVT that owns it is flagged as
            // removed, even if its own type name has no "~".
            return FullOtmName.Contains("~") || enumerationReference.Nvt.IsRemoved;
        }

        public override string FullOtmName
        {
            get { return enumerationReference.TypeName; }
        }

        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath)
        {
            message = null; 
            var type = FullOtmName;
            IObjectType objectType;
            if (knownTypes.IsTypeKnown(type))
            {
                // An existing object type is found by turning the type name into a path under
                // serverPath; unlike ImportableEnumeration, nothing on it is cleared before the
                // properties below are set again.
                objectType = (IObjectType) operationContext.GetObject(DrfHelper.OtmFullNameToPath(type, serverPath));
            }
            else
            {
                // add object type for enumerationReference
                objectType = operationContext.CreatePublicObjectType(serverPath, type, LonTypeConstants.LonTypesEnumeration);
                knownTypes.AddType(type);
            }

            objectType.DisplayName = enumerationReference.Name == string.Empty ? "<Empty name>" : enumerationReference.Name;
            // An empty description falls back to the display name set just above, so a type with
            // no name and no description gets "<Empty name>" for both.
            objectType.Description = enumerationReference.Description == string.Empty ? objectType.DisplayName : enumerationReference.Description;
            // "Value" is the default property, matching the variable declared further down under
            // that name.
            objectType.DefaultPropertyName = "Value";

            SetProperty(objectType, "NetworkDataType", "12", string.Empty, "BASIC", "Type");

            // The reference's own scope picks the catalog. The program id comes from the catalog
            // of the owning NVT and is rewritten for that scope.
            var referenceScope = (Scope) enumerationReference.Scope;
            var programId = enumerationReference.Nvt.Catalog.ProgramId;
            var scopedProgramId = new ProgramId(DrfHelper.GetScopedProgramId(programId.ToString(), referenceScope));

            var referenceCatalog = Lon.LonTypesLibrary.Types.DrfManager.Instance.GetCatalog(scopedProgramId, referenceScope, false);
        
            // handle DefaultValue property and Value variable (with their ValueList allowed values)
            var referenceEnumeration = referenceCatalog.GetEnumeration(enumerationReference.Index);
            // If the index is not found in that catalog, the type is returned without DefaultValue
            // or Value declarations, and the import still reports success.
            if (referenceEnumeration != null)
            {
                var networkDataType = referenceEnumeration.TypeName;
                // A null value with the enumeration's type name declares DefaultValue by type
                // only, as the inline note says; it is then locked read-only.
                var valueProp = SetProperty(objectType, "DefaultValue", (string)null /*no value = reference*/, networkDataType, "BASIC", "Value");
                if (valueProp != null)
                {
                    valueProp.IsReadOnly = true;
                }

                // The result of SetVariable is cast to a variable declaration so its flags can be
                // set; the null check covers the case where no declaration came back.
                var valueVar = (IVariablePropertyDeclaration)SetVariable(objectType, "Value", null, networkDataType, "BASIC", "Value");
                if (valueVar != null)
                {
                    // these flags are set: as default enumerationReference OBJ types - must not be changed!
                    valueVar.DisplayName = "Value";
                    valueVar.Description = "Value";
                    valueVar.VisibilityLevel = VisibilityLevel.Mandatory;
                    valueVar.IsOptional = false;
                    valueVar.VariableReference = VariableReferenceEnum.None;
                    valueVar.IsReadOnly = false;
                    valueVar.IsStatic = false;
                    valueVar.Scope = ScopeEnum.User;
                    valueVar.IsCopy = true;
                    valueVar.IsNullable = true;
                    // At runtime the value cannot be forced and is never retained, and neither
                    // setting can be reconfigured.
                    valueVar.Runtime.Forceable.Value = false;
                    valueVar.Runtime.Forceable.Configurability = ConfigurabilityEnum.Never;
                    valueVar.Runtime.ReadOnly.Configurability = ConfigurabilityEnum.Never;
                    valueVar.Runtime.RetainLevel.Value = RetainLevelEnum.NeverRetain;
                    valueVar.Runtime.RetainLevel.Configurability = ConfigurabilityEnum.Never;
                }
            }

            // The method returns true whether or not the referenced enumeration was found.
            importedType = objectType;

            return true;
        }

    }
}
