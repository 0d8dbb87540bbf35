/*
 * Turns one LON string definition into an object type. Import reuses the type when the known-types
 * set already holds its full name; otherwise it creates a public type deriving from the string's
 * base type and records the name. It then sets the display name, description and basic properties,
 * and adds a read-only DefaultValue property and a writable, nullable Value variable, both in the
 * BASIC tab's Value group.
 */
using System;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class ImportableString : ImportableType
    {
        private readonly LonString mStringPtr;

        public ImportableString(string name, LonString lonString): base(name)
        {
            mStringPtr = lonString;
        }

        /// <summary>
        /// The type counts as removed when its full name contains a tilde or its NVT is flagged as
        /// removed.
        /// </summary>
        public override bool IsRemoved()
        {
            return FullOtmName.Contains("~") || mStringPtr.Nvt.IsRemoved;
        }

        public override string FullOtmName
        {
            get { return mStringPtr.TypeName; }
        }
        #region IImportableType Members

        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType,
            out string message, Path serverPath)
        {
            message = null;

            var otmTypeName = FullOtmName;
            var basetypeName = mStringPtr.BaseTypeName;

            IObjectType objectType;
            // Recording the name after creation means a later import of the same name takes the
            // GetObject branch and updates the existing type.
            if (knownTypes.IsTypeKnown(otmTypeName))
            {
                objectType = (IObjectType)operationContext.GetObject(DrfHelper.OtmFullNameToPath(otmTypeName, serverPath));
            }
            else
            {
                objectType = operationContext.CreatePublicObjectType(serverPath, otmTypeName, basetypeName);
                knownTypes.AddType(otmTypeName);

            }
            // An empty name becomes a placeholder, and an empty description falls back to the
            // display name, so neither ends up blank.
            objectType.DisplayName = mStringPtr.Name == string.Empty ? "<Empty name>" : mStringPtr.Name;
            objectType.Description = mStringPtr.Description == "" ? objectType.DisplayName : mStringPtr.Description;
            objectType.DefaultPropertyName = "Value";
            SetBasicProperties(objectType, mStringPtr);
            var propname = ImportablePropertyType.PropertyNameFromFieldName(mStringPtr);
            // SetProperty and SetVariable can return null, so each declaration is checked before
            // it is adjusted.
            var lonValPrDecl = SetProperty(objectType, "DefaultValue", string.Empty, propname, "BASIC", "Value");
            if (lonValPrDecl != null) lonValPrDecl.IsReadOnly = true;
            // The cast expects SetVariable to return a variable declaration; the null check only
            // covers a null return.
            var valPrDecl = (IVariablePropertyDeclaration)SetVariable(objectType, "Value", null, propname, "BASIC", "Value");
            if (valPrDecl != null)
            {
                valPrDecl.DisplayName = "Value";
                valPrDecl.Description = "Value";
                valPrDecl.VisibilityLevel = VisibilityLevel.High;
                valPrDecl.IsOptional = false;
                valPrDecl.VariableReference = VariableReferenceEnum.None;
                valPrDecl.IsReadOnly = false;
                valPrDecl.IsStatic = false;
                valPrDecl.Scope = ScopeEnum.Public;
                valPrDecl.IsCopy = true;
                valPrDecl.IsNullable = true;
                // Forcing starts off, but forcing, read-only state and retain level can each be
                // configured from file.
                valPrDecl.Runtime.Forceable.Value = false;
                valPrDecl.Runtime.Forceable.Configurability = ConfigurabilityEnum.File;
                valPrDecl.Runtime.ReadOnly.Configurability = ConfigurabilityEnum.File;
                valPrDecl.Runtime.RetainLevel.Value = RetainLevelEnum.Inactive;
                valPrDecl.Runtime.RetainLevel.Configurability = ConfigurabilityEnum.File;
            }
            // This method always returns true, and message stays null.
            importedType = objectType;
            return true;
        }

        #endregion

    }
}
