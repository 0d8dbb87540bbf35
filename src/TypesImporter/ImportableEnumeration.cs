/*
 * Turns a DRF enumeration into a public property type whose enum list mirrors the enumeration's
 * declarations. A type name already in knownTypes is fetched and has its list emptied. Otherwise a
 * new property type based on "lon.pt.nvt.Enumeration" is created and registered. In both cases the
 * display name, description and entries are then rebuilt from the DRF data.
 */
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;


namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class ImportableEnumeration : ImportableType
    {
        private readonly EnumerationType enumerationType;

        public ImportableEnumeration(string name, EnumerationType enumerationType)
            : base(name)
        {
            this.enumerationType = enumerationType;
        }

        /// <summary>
        /// A "~" in either the type name or the display name marks the enumeration as removed.
        /// </summary>
        public override bool IsRemoved()
        {
            return FullOtmName.Contains("~") || enumerationType.Name.Contains("~");
        }

        public override string FullOtmName
        {
            get { return enumerationType.TypeName; }
        }

        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath)
        {
            message = null;
            
            var type = FullOtmName;
            IPropertyType propertyType;
            if (knownTypes.IsTypeKnown(type))
            {
                propertyType = (IPropertyType) operationContext.GetObject(DrfHelper.OtmFullNameToPath(type, serverPath));
                // Clearing before the loop below rebuilds the list from scratch, so entries from
                // an earlier import do not remain next to the new ones.
                propertyType.Enums.Clear();
            }
            else
            {
                // add property type for enumeration
                propertyType = operationContext.CreatePublicPropertyType(serverPath, type, "lon.pt.nvt.Enumeration");
                // Registering the name sends later imports of the same type to the update branch
                // instead of creating it again.
                knownTypes.AddType(type);
            }
            propertyType.DisplayName = enumerationType.Name == string.Empty ? "<Empty name>" : enumerationType.Name;
            propertyType.EnumType = PropertyTypeEnum.UserDefined;
            // The DRF index is kept only in the description text; for example, index 5 gives
            // "DrfIndex: 5".
            var desc = "DrfIndex: " + enumerationType.Index;
            propertyType.Description = desc;

            // add types to enum
            foreach (var enumDeclaration in enumerationType.EnumerationDeclarations)
            {
                // Each declaration's Value is passed before its Key, in that order, to the
                // declaration constructor.
                propertyType.Enums.Add(new PropertyTypeEnumDeclaration(propertyType, enumDeclaration.Value, enumDeclaration.Key));
            }

            importedType = propertyType;

            // There is no failure path here: the method returns true and leaves message null.
            return true;
        }

    }
}
