/*
 * Turns one Numeric<T> into an object type. A type already in knownTypes is fetched and returned
 * exactly as it is. A new type is created from the numeric's base type name and given Offset, a
 * read-only DefaultValue, a writable Value variable, Minimum and Maximum, an optional Invalid, and
 * the scaling constants A, B and C. The property types come from the numeric's size and
 * NetworkDataType, as chosen by GetBaseTypeName or GetMinMaxInvalidTypeName.
 * SetPropertyWithGenericValue turns the generic limits into strings. When the numeric has a unit,
 * it is set on every value-bearing declaration and fixed everywhere except on Value, whose unit
 * stays configurable for the two category constants.
 */
using System;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.OperationContext.Options;
using MELSALIO.WorkStation.Otm.Template;
using DataType = MELSALIO.WorkStation.Lon.LonTypesLibrary.Types.DataType;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;


namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    /// <summary>
    /// T is limited to value types, matching the Numeric&lt;T&gt; it wraps.
    /// </summary>
    public class ImportableNumeric<T> : ImportableType
        where T : struct
    {
        /// <summary>
        /// IsUnitConfigurable compares a unit category id against these two constants only.
        /// </summary>
        private const int TempertaureCategoryId = 40;
        private const int FlowCategoryId = 15;

        private readonly Numeric<T> numericPtr;

        /// <summary>
        /// When true, DefaultValue and Value use the property type that FieldCache holds for this
        /// numeric's TypeName; when false, they use the LON type from GetBaseTypeName.
        /// </summary>
        private readonly bool useUniquePropertyType;

        public ImportableNumeric(string name, Numeric<T> numericPtr, bool useUniquePropertyType)
            : base(name)
        {
            this.numericPtr = numericPtr;
            this.useUniquePropertyType = useUniquePropertyType;
        }

        public override bool IsRemoved()
        {
            // Removed either through a tilde in the type name or through the removed flag of the
            // numeric's Nvt.
            return FullOtmName.Contains("~") || numericPtr.Nvt.IsRemoved;
        }

        public override string FullOtmName
        {
            get { return numericPtr.TypeName; }
        }

        /// <summary>
        /// This method has no path that returns false, and message is always null.
        /// </summary>
        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath)
        {
            message = null;
            string FullOtmName = this.FullOtmName;
            string baseType = numericPtr.BaseTypeName;
            IObjectType objectType;

            // On this branch nothing is written, so changes in the numeric do not reach a type
            // that already exists.
            if (knownTypes.IsTypeKnown(FullOtmName))
            {
                objectType =
                    (IObjectType)operationContext.GetObject(DrfHelper.OtmFullNameToPath(FullOtmName, serverPath),
                        GetObjectOptions.None);
            }
            else
            {
                objectType = operationContext.CreatePublicObjectType(serverPath, FullOtmName, baseType);
                knownTypes.AddType(FullOtmName);
                // An empty name becomes "<Empty name>" here, while ImportableFpt uses "Noname".
                objectType.DisplayName = numericPtr.Name == string.Empty ? "<Empty name>" : numericPtr.Name;
                objectType.Description = numericPtr.Description == "" ? objectType.DisplayName : numericPtr.Description;
                objectType.DefaultPropertyName = "Value";

                string unit = numericPtr.Unit;
                SetBasicProperties(objectType, numericPtr);

                string typeName;
                // Boolean stays the limit type only when Size is 1 or less, and then typeName is
                // Boolean too.
                string valueTypeName = "system.pt.Boolean";
                // Example: a SignedShort with ScaleB 0, no unit and useUniquePropertyType false
                // gives typeName "lon.pt.nvt.SignedShort" and limit type "lon.pt.nvt.SignedQuad".
                // Giving it a unit turns both into "lon.pt.nvt.Float".
                if (numericPtr.Size > 1)
                {
                    // The FieldCache lookup runs every time but is kept only when
                    // useUniquePropertyType is true.
                    typeName = ImportablePropertyType.PropertyNameFromFieldName(numericPtr);
                    valueTypeName = GetMinMaxInvalidTypeName();
                    if (!useUniquePropertyType)
                        typeName = GetBaseTypeName();
                }
                else
                    typeName = "system.pt.Boolean";

                SetProperty(objectType, "Offset", numericPtr.Offset, string.Empty, "BASIC", "Type");
                // DefaultValue is declared with no value and made read-only. The null check covers
                // a null return from SetProperty.
                IPropertyDeclaration defValue = SetProperty(objectType, "DefaultValue", (string)null, typeName, "BASIC", "Value");
                if (defValue != null)
                {
                    defValue.IsReadOnly = true;
                    if (!string.IsNullOrEmpty(unit))
                    {
                        // The unit is set from its serialized form and then locked. Without a unit
                        // it stays configurable, and Minimum, Maximum and Invalid below follow the
                        // same pattern.
                        defValue.SetUnitFromSerialization(unit, ConfigurabilityEnum.Configurable);
                        defValue.UnitDeclaration.Configurability = ConfigurabilityEnum.Fixed;
                    }
                    else
                        defValue.UnitDeclaration.Configurability = ConfigurabilityEnum.Configurable;
                }
                // Value is made through SetVariable and cast to the variable declaration so its
                // runtime settings can be set.
                IVariablePropertyDeclaration varValue = (IVariablePropertyDeclaration)SetVariable(objectType, "Value", null, typeName, "BASIC", "Value");
                if (varValue != null)
                {
                    varValue.DisplayName = "Value";
                    varValue.Description = "Value";
                    varValue.VisibilityLevel = VisibilityLevel.Advanced;
                    varValue.IsOptional = false;
                    varValue.VariableReference = VariableReferenceEnum.Write;
                    varValue.IsReadOnly = false;
                    varValue.IsStatic = false;
                    varValue.Scope = ScopeEnum.Local;
                    varValue.IsCopy = true;
                    varValue.IsNullable = true;
                    // Forcing is off and retention is None, and the runtime settings are fixed and
                    // displayed so instances cannot change them.
                    varValue.Runtime.Forceable.Value = false;
                    varValue.Runtime.Forceable.Configurability = ConfigurabilityEnum.FixedAndDisplayed;
                    varValue.Runtime.ReadOnly.Configurability = ConfigurabilityEnum.FixedAndDisplayed;
                    varValue.Runtime.RetainLevel.Value = RetainLevelEnum.None;
                    varValue.Runtime.RetainLevel.Configurability = ConfigurabilityEnum.FixedAndDisplayed;
                    if (!string.IsNullOrEmpty(unit))
                    {
                        varValue.SetUnitFromSerialization(unit, ConfigurabilityEnum.Configurable);
                        // Only Value can keep a configurable unit, and only when the unit's
                        // category id equals one of the two constants.
                        varValue.UnitDeclaration.Configurability = IsUnitConfigurable(varValue.Unit.UnitCategoryId) ?
                                            ConfigurabilityEnum.Configurable : ConfigurabilityEnum.Fixed;
                    }
                    else
                        varValue.UnitDeclaration.Configurability = ConfigurabilityEnum.Configurable;
                }

                // The limits are written as strings by SetPropertyWithGenericValue and typed with
                // the limit type chosen above.
                IPropertyDeclaration minimum = SetPropertyWithGenericValue(objectType, "Minimum", numericPtr.Min, valueTypeName, "BASIC", "Limit");
                IPropertyDeclaration maximum = SetPropertyWithGenericValue(objectType, "Maximum", numericPtr.Max, valueTypeName, "BASIC", "Limit");
                if (!string.IsNullOrEmpty(unit))
                {
                    minimum.SetUnitFromSerialization(unit, ConfigurabilityEnum.Configurable);
                    minimum.UnitDeclaration.Configurability = ConfigurabilityEnum.Fixed;
                    maximum.SetUnitFromSerialization(unit, ConfigurabilityEnum.Configurable);
                    maximum.UnitDeclaration.Configurability = ConfigurabilityEnum.Fixed;
                }
                else
                {
                    minimum.UnitDeclaration.Configurability = ConfigurabilityEnum.Configurable;
                    maximum.UnitDeclaration.Configurability = ConfigurabilityEnum.Configurable;
                }

                // Invalid is declared only when the numeric has one. It is static, read-only and
                // not nullable, unlike Value.
                if (numericPtr.HasInvalid)
                {
                    IPropertyDeclaration invalid = SetPropertyWithGenericValue(objectType, "Invalid", numericPtr.Invalid, valueTypeName, "BASIC", "Limit");
                    invalid.DisplayName = "Invalid value";
                    invalid.Description = "Invalid value";
                    invalid.IsReadOnly = true;
                    invalid.IsCopy = false;
                    invalid.IsNullable = false;
                    invalid.IsStatic = true;
                    if (!string.IsNullOrEmpty(unit))
                    {
                        invalid.SetUnitFromSerialization(unit, ConfigurabilityEnum.Configurable);
                        invalid.UnitDeclaration.Configurability = ConfigurabilityEnum.Fixed;
                    }
                    else
                        invalid.UnitDeclaration.Configurability = ConfigurabilityEnum.Configurable;
                }

                // ScaleB also affects the type choice, because a negative value switches integer
                // types to Float in CheckAndSetNegativeScale.
                SetProperty(objectType, "A", numericPtr.ScaleA, string.Empty, "BASIC", "Scaling");
                SetProperty(objectType, "B", numericPtr.ScaleB, string.Empty, "BASIC", "Scaling");
                SetProperty(objectType, "C", numericPtr.ScaleC, string.Empty, "BASIC", "Scaling");
            }
            importedType = objectType;
            return true;
        }

        /// <summary>
        /// Picks a format from the runtime type that CastValue returns. A double is narrowed to
        /// float and written as a 32-bit hex string with the "0x" prefix. An int or uint is written
        /// in invariant decimal, so -5 becomes "-5", and a string is passed through. Any other type
        /// throws ArgumentException.
        /// </summary>
        private IPropertyDeclaration SetPropertyWithGenericValue(IObjectType obj, string propertyName,
            T value, string typeName, string propertyTabName, string propertyGroupName)
        {
            object castValue = Numeric<T>.CastValue<T>(value);
            if (castValue.GetType() == typeof(double))
            {
                string str = HexStringConverter.To32BitsHexString("0x", (float)(double)castValue);
                return SetProperty(obj, propertyName, str, typeName, propertyTabName,
                                       propertyGroupName);
            }
            if (castValue.GetType() == typeof(int))
                return SetProperty(obj, propertyName, ((int)castValue).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                             typeName, propertyTabName, propertyGroupName);
            if (castValue.GetType() == typeof(uint))
                return SetProperty(obj, propertyName,
                                             ((uint)castValue).ToString(System.Globalization.CultureInfo.InvariantCulture), typeName,
                                             propertyTabName, propertyGroupName);
            if (castValue.GetType() == typeof(string))
                return SetProperty(obj, propertyName, ((string)castValue).ToString(System.Globalization.CultureInfo.InvariantCulture), typeName,
                                             propertyTabName, propertyGroupName);

            throw new ArgumentException("value");
        }

        /// <summary>
        /// Maps NetworkDataType to the LON type of the same width. Integer kinds may become Float
        /// through CheckAndSetNegativeScale, and any type not listed falls back to SignedLong.
        /// </summary>
        private string GetBaseTypeName()
        {
            string valueTypeName = "lon.pt.nvt.SignedLong";
            switch (numericPtr.NetworkDataType)
            {
                case DataType.SignedShort:
                    valueTypeName = "lon.pt.nvt.SignedShort";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.UnsignedShort:
                    valueTypeName = "lon.pt.nvt.UnsignedShort";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.SignedLong:
                    valueTypeName = "lon.pt.nvt.SignedLong";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.UnsignedLong:
                    valueTypeName = "lon.pt.nvt.UnsignedLong";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.SignedQuad:
                    valueTypeName = "lon.pt.nvt.SignedQuad";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.UnsignedQuad:
                    valueTypeName = "lon.pt.nvt.UnsignedQuad";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.Float:
                    valueTypeName = "lon.pt.nvt.Float";
                    break;

                case DataType.DoubleFloat:
                    valueTypeName = "lon.pt.nvt.DoubleFloat";
                    break;
            }
            return valueTypeName;
        }

        /// <summary>
        /// Every signed kind and the shorter unsigned kinds widen to SignedQuad, so any limit fits
        /// one type. UnsignedQuad keeps its own type, and unlisted kinds fall back to SignedLong.
        /// </summary>
        private string GetMinMaxInvalidTypeName()
        {
            string valueTypeName = "lon.pt.nvt.SignedLong";
            switch (numericPtr.NetworkDataType)
            {

                case DataType.SignedShort:
                case DataType.UnsignedShort:
                case DataType.SignedLong:
                case DataType.UnsignedLong:
                case DataType.SignedQuad:
                    valueTypeName = "lon.pt.nvt.SignedQuad";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.UnsignedQuad:
                    valueTypeName = "lon.pt.nvt.UnsignedQuad";
                    CheckAndSetNegativeScale(ref valueTypeName);
                    break;

                case DataType.Float:
                    valueTypeName = "lon.pt.nvt.Float";
                    break;

                case DataType.DoubleFloat:
                    valueTypeName = "lon.pt.nvt.DoubleFloat";
                    break;
            }
            return valueTypeName;
        }

        /// <summary>
        /// For example, ScaleB -1 turns "lon.pt.nvt.SignedShort" into "lon.pt.nvt.Float". A
        /// non-empty unit forces Float even when ScaleB is zero or positive.
        /// </summary>
        private void CheckAndSetNegativeScale(ref string ptName)
        {
            if (numericPtr.ScaleB < 0 || !string.IsNullOrEmpty(numericPtr.Unit))
                ptName = "lon.pt.nvt.Float";
        }

        /// <summary>
        /// True only for TempertaureCategoryId or FlowCategoryId.
        /// </summary>
        private bool IsUnitConfigurable(int unitCategoryId)
        {
            return unitCategoryId == TempertaureCategoryId ||
                   unitCategoryId == FlowCategoryId;
        }
    }
}
