/*
 * Describes a property type built from a Field, a base type, a range and an optional invalid
 * value. The constructor marks it removed when the field's Nvt is removed. It also stores this
 * type's Name in FieldCache under the field's TypeName, which is the entry
 * PropertyNameFromFieldName returns for ImportableNumeric. Import either fetches an existing type
 * unchanged or creates one with its ranges.
 */
using System;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.OperationContext.Options;
using MELSALIO.WorkStation.Otm.Template;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class ImportablePropertyType : ImportableType
    {
        private readonly string mBaseType;

        private readonly string mMin;

        private readonly string mMax;

        private readonly bool mHasInvalid;

        private readonly string mInvalid;

        public ImportablePropertyType(Field field, string baseType, string min, string max, bool hasInvalid, string invalid)
            : base(field, baseType, min, max, hasInvalid, invalid)
        {
            mBaseType = baseType;
            mMin = min;
            mMax = max;
            mHasInvalid = hasInvalid;
            mInvalid = invalid;
            if (field.Nvt.IsRemoved)
                MarkRemoved();
            var newProperty = Name;
            // FieldCache is keyed by the field's TypeName, and that key is what
            // PropertyNameFromFieldName looks up later.
            FieldCache.AddPropertyType(field.TypeName, newProperty);
        }

        /// <summary>
        /// Removal through the Nvt is recorded by MarkRemoved in the constructor, so only the tilde
        /// is checked here.
        /// </summary>
        public override bool IsRemoved()
        {
            return FullOtmName.Contains("~");
        }

        public override string FullOtmName
        {
            get { return Name; }
        }

        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath)
        {
            message = null;
            IPropertyType propertyType;

            if (knownTypes.IsTypeKnown(Name))
            {
                propertyType =
                    (IPropertyType)operationContext.GetObject(DrfHelper.OtmFullNameToPath(Name, serverPath),
                        GetObjectOptions.None);
            }
            else
            {
                propertyType = operationContext.CreatePublicPropertyType(serverPath, Name, mBaseType);
                knownTypes.AddType(Name);

                propertyType.DisplayName = propertyType.Name;
                propertyType.Description = propertyType.Name;
                // The invalid value becomes a range of one point. For example, min "0", max "100"
                // and invalid "255" give the ranges 0–100 and 255–255.
                propertyType.Ranges.Add(new PropertyTypeRangeDeclaration(propertyType, mMin, mMax));
                if (mHasInvalid)
                    propertyType.Ranges.Add(new PropertyTypeRangeDeclaration(propertyType, mInvalid, mInvalid));
            }
            importedType = propertyType;
            return true;
        }

        public static string PropertyNameFromFieldName(LonType value)
        {
            return FieldCache.GetPropertyType(value.TypeName);
        }

        /// <summary>
        /// Clears the ranges as well as the enums.
        /// </summary>
        public static void RemoveEnums(IPropertyType propertyType)
        {
            propertyType.Enums.Clear();
            propertyType.Ranges.Clear();
        }
    }
}
