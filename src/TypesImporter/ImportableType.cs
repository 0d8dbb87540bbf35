namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    using System;
    using System.Globalization;
    using IntegrationObjects.Simple.Communication;
    using LonTypesLibrary;
    using LonTypesLibrary.Types;
    using Otm;
    using Otm.OperationContext;
    using Otm.Template;
    using Otm.Template.InitContainer;

    /// <summary>
    /// Holds data of an importable type.
    /// </summary>
    public class ImportableType : IImportableType
    {
        /// <summary>
        /// Type Name.
        /// </summary>
        private string name;

        /// <summary>
        /// The importer does not know the full name based on the information in DRF.
        /// This will only work for the "MELSALIO.WorkStation.Lon.Types.Primitives" package.
        /// Returns null if it could not be determined.
        /// </summary>
        public virtual string FullOtmName { get; private set; }

        /// <summary>
        /// Gets or sets types name.
        /// </summary>
        public virtual string Name
        {
            get
            {
                return this.name;
            }

            private set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Gets the Index.
        /// </summary>
        public virtual int Index
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportableType"/> class.
        /// </summary>
        /// <param name="name">Name of the new type.</param>
        public ImportableType(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportableType"/> class.
        /// </summary>
        /// <param name="field">LonField.</param>
        /// <param name="baseType">Name of the base type.</param>
        /// <param name="min">Min value for the field to be modified.</param>
        /// <param name="max">Max value for the field to be modified.</param>
        /// <param name="hasInvalid">Whether this is to be appended with an invalid value.</param>
        /// <param name="invalid">Value that holds invalid value for this field extension.</param>
        public ImportableType(Field field, string baseType, string min, string max, bool hasInvalid, string invalid)
        {
            this.FullOtmName = null;
            var enumFieldType = field.TypeName;
            // Only the first occurrence of the public prefix is removed so a repeat later in the
            // name is preserved; a name without the prefix makes IndexOf return -1 and Remove
            // throw.
            enumFieldType = ReplaceFirst(enumFieldType, LonTypeConstants.PublicLonTypesPrefix, string.Empty);
            // Keeps only the segment before the next dot, the program-id package, and throws if
            // there is none.
            enumFieldType = enumFieldType.Remove(enumFieldType.IndexOf(".", StringComparison.OrdinalIgnoreCase));
            var name = LonTypeConstants.PublicLonTypesPrefix;
            name += enumFieldType;
            name += ".pt.";
            var baseName = baseType.Split('.');
            var extensionName = baseName[baseName.Length - 1];
            // The name becomes the prefix, the id package, ".pt." and the last segment of the base
            // type name.
            name += extensionName;
            this.name = name;
            if (!hasInvalid)
            {
                // Range values are appended so each distinct min/max or min/max/invalid
                // combination gets its own type name, e.g. "..._0_100" or "..._0_100_255".
                this.name = this.name + "_" + min + "_" + max;
            }
            else
            {
                this.name = this.name + "_" + min + "_" + max + "_" + invalid;
            }
        }

        /// <summary>
        /// Imports the LON types and returns an object containing the type definition.
        /// </summary>
        /// <param name="operationContext">The write operation context.</param>
        /// <param name="knownTypes">The known types.</param>
        /// <param name="importedType">The imported type.</param>
        /// <param name="message">Import messages.</param>
        /// <param name="serverPath">The path to the server.</param>
        /// <returns>If the import was successful.</returns>
        public virtual bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath)
        {
            message = null;
            importedType = null;
            return false;
        }

        /// <summary>
        /// This will always return false for this kind of type.
        /// </summary>
        /// <returns>false.</returns>
        public virtual bool IsRemoved()
        {
            return false;
        }

        /// <summary>
        /// Set or create a OTM property.
        /// </summary>
        /// <param name="it">Otm Template to which the property will be attached.</param>
        /// <param name="propertyName">Name of the Property.</param>
        /// <param name="value">Value of the Property.</param>
        /// <param name="typeName">Type of the Property.</param>
        /// <param name="propertyTabName">The property tab name.</param>
        /// <param name="propertyGroupName">The property group name.</param>
        /// <returns>Set Property.</returns>
        public IPropertyDeclaration SetProperty(IObjectType it, string propertyName, double value, string typeName, string propertyTabName, string propertyGroupName)
        {
            // Doubles are stored as a 32-bit float hex string with a "0x" prefix, so precision
            // beyond single precision is lost.
            return this.SetProperty(it, propertyName, HexStringConverter.To32BitsHexString("0x", (float)value), typeName, propertyTabName, propertyGroupName);
        }

        /// <summary>
        /// Set or create a OTM property.
        /// </summary>
        /// <param name="it">Otm Template to which the property will be attached.</param>
        /// <param name="propertyName">Name of the Property.</param>
        /// <param name="value">Value of the Property.</param>
        /// <param name="typeName">Type of the Property.</param>
        /// <param name="propertyTabName">The property tab name.</param>
        /// <param name="propertyGroupName">The property group name.</param>
        /// <returns>Set Property.</returns>
        public IPropertyDeclaration SetProperty(IObjectType it, string propertyName, int value, string typeName, string propertyTabName, string propertyGroupName)
        {
            var radix10String = value.ToString(CultureInfo.InvariantCulture);
            return this.SetProperty(it, propertyName, radix10String, typeName, propertyTabName, propertyGroupName);
        }

        /// <summary>
        /// Set or create a OTM property.
        /// </summary>
        /// <param name="it">Otm Template to which the property will be attached.</param>
        /// <param name="propertyName">Name of the Property.</param>
        /// <param name="value">Value of the Property.</param>
        /// <param name="typeName">Type of the Property.</param>
        /// <param name="propertyTabName">The property tab name.</param>
        /// <param name="propertyGroupName">The property group name.</param>
        /// <returns>Set Property.</returns>
        public IPropertyDeclaration SetProperty(IObjectType it, string propertyName, uint value, string typeName, string propertyTabName, string propertyGroupName)
        {
            var radix10String = value.ToString(CultureInfo.InvariantCulture);
            return this.SetProperty(it, propertyName, radix10String, typeName, propertyTabName, propertyGroupName);
        }

        /// <summary>
        /// Set or create a OTM property.
        /// </summary>
        /// <param name="it">Otm Template to which the property will be attached.</param>
        /// <param name="propertyName">Name of the Property.</param>
        /// <param name="value">Value of the Property.</param>
        /// <param name="typeName">Type of the Property.</param>
        /// <param name="propertyTabName">The property tab name.</param>
        /// <param name="propertyGroupName">The property group name.</param>
        /// <returns>Set Property.</returns>
        public IPropertyDeclaration SetProperty(IObjectType it, string propertyName, string value, string typeName, string propertyTabName, string propertyGroupName)
        {
            // Read before the create call below, because that call replaces the existing
            // declaration and its settings would be lost.
            var existingProperty = it.GetPropertyDeclaration(propertyName) as IParameterPropertyDeclaration;

            // If no typeName is specified, use the existing typename.
            if (string.IsNullOrEmpty(typeName) && existingProperty != null)
            {
                typeName = existingProperty.TypeName;
            }

            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            // Passing true lets the call replace an existing declaration of the same name.
            var targetProperty = it.CreatePropertyDeclaration<ParameterPropertyDeclaration>(propertyTabName, propertyGroupName, propertyName, typeName, true);

            // Default to property name as display name.
            if (string.IsNullOrEmpty(targetProperty.DisplayName))
            {
                // Set before the copy below, which overwrites it whenever an existing declaration
                // was found.
                targetProperty.DisplayName = propertyName;
            }

            // Since CreatePropertyDeclaration overwrites all information, copy it.
            if (existingProperty != null)
            {
                targetProperty.Description = existingProperty.Description;
                targetProperty.DisplayName = existingProperty.DisplayName;
                // For this type an empty inherited display name is given a fixed value.
                if ("lon.pt.nvt.StrictDelta".Equals(typeName))
                {
                    if (string.IsNullOrEmpty(targetProperty.DisplayName))
                    {
                        targetProperty.DisplayName = "Name2E";
                    }
                }

                targetProperty.InitDeclaration = existingProperty.InitDeclaration;
                targetProperty.IsCopy = existingProperty.IsCopy;
                targetProperty.VisibilityLevel = existingProperty.VisibilityLevel;
                targetProperty.IsNullable = existingProperty.IsNullable;
                targetProperty.IsOptional = existingProperty.IsOptional;
                targetProperty.IsReadOnly = existingProperty.IsReadOnly;
                targetProperty.IsStatic = existingProperty.IsStatic;
                targetProperty.Unit = existingProperty.Unit;
                targetProperty.Unique = existingProperty.Unique;
            }

            // A property named "Value" is always made writable at runtime, whatever was inherited.
            if (targetProperty.Name == "Value")
            {
                targetProperty.IsRTWriteable = true;
            }

            if (!string.IsNullOrEmpty(typeName))
            {
                targetProperty.TypeName = typeName;
            }

            // Applied last so the new value replaces the init declaration copied from the existing
            // property.
            SetInitDeclaration(targetProperty, value);
            return targetProperty;
        }

        /// <summary>
        /// Set or create a OTM variable to the extension.
        /// </summary>
        /// <param name="it">Otm Template to which the variable will be attached.</param>
        /// <param name="propertyName">Name of the variable.</param>
        /// <param name="value">Value of the variable.</param>
        /// <param name="typeName">Type of the variable.</param>
        /// <param name="propertyTabName">The property tab name.</param>
        /// <param name="propertyGroupName">The property group name.</param>
        /// <returns>Set Variable.</returns>
        public IPropertyDeclaration SetVariable(IObjectType it, string propertyName, string value, string typeName, string propertyTabName, string propertyGroupName)
        {
            var baseDeclaration = it.GetPropertyDeclaration(propertyName) as IVariablePropertyDeclaration;
            RuntimeDeclaration baseRuntime = null;
            if (baseDeclaration != null)
            {
                // If no typeName is specified, use the existing typename.
                if (string.IsNullOrEmpty(typeName))
                {
                    typeName = baseDeclaration.TypeName;
                }

                // The runtime is kept so it can be restored if the new declaration comes without
                // one.
                baseRuntime = baseDeclaration.Runtime;
            }

            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            var targetProperty = it.CreatePropertyDeclaration<VariablePropertyDeclaration>(propertyTabName, propertyGroupName, propertyName, typeName, true);

            // Since CreatePropertyDeclaration overwrites all information, copy it.
            if (baseDeclaration != null)
            {
                targetProperty.Description = baseDeclaration.Description;
                targetProperty.DisplayName = baseDeclaration.DisplayName;
                targetProperty.InitDeclaration = baseDeclaration.InitDeclaration;
                targetProperty.IsCopy = baseDeclaration.IsCopy;
                targetProperty.VisibilityLevel = baseDeclaration.VisibilityLevel;
                targetProperty.IsNullable = baseDeclaration.IsNullable;
                targetProperty.IsOptional = baseDeclaration.IsOptional;
                targetProperty.IsReadOnly = baseDeclaration.IsReadOnly;
                targetProperty.IsStatic = baseDeclaration.IsStatic;
                targetProperty.Unit = baseDeclaration.Unit;
                targetProperty.Scope = baseDeclaration.Scope;
                // The runtime flags are copied only when both declarations have a runtime.
                if (targetProperty.Runtime != null && baseDeclaration.Runtime != null)
                {
                    targetProperty.Runtime.RetainLevel.Value = baseDeclaration.Runtime.RetainLevel.Value;
                    targetProperty.Runtime.Forceable.Value = baseDeclaration.Runtime.Forceable.Value;
                }
                targetProperty.VariableReference = baseDeclaration.VariableReference;
            }

            if (!string.IsNullOrEmpty(typeName))
            {
                targetProperty.TypeName = typeName;
            }

            // Restores the inherited runtime only when the created declaration lacks one; without
            // a base declaration it stays null.
            if (targetProperty.Runtime == null)
            {
                targetProperty.Runtime = baseRuntime;
            }

            SetInitDeclaration(targetProperty, value);

            return targetProperty;
        }

        /// <summary>
        /// Mark this Object as removed (not supposed to exist).
        /// </summary>
        public void MarkRemoved()
        {
            // A trailing "~" marks the type as removed; each call appends another.
            this.Name = this.Name + "~";
        }

        /// <summary>
        /// Sets initial value to a <see cref="IPropertyDeclaration"/>.
        /// </summary>
        /// <param name="propertyDeclaration">The property declaration.</param>
        /// <param name="value">The value.</param>
        private static void SetInitDeclaration(IPropertyDeclaration propertyDeclaration, string value)
        {
            if (value != null)
            {
                // A non-null value is stored as given; the false flag separates it from the null
                // case below.
                propertyDeclaration.InitDeclaration = InitDeclaration.Create(propertyDeclaration, value, false);
            }
            else
            {
                // A null value stores an empty init declaration with the flag set to true instead
                // of an empty-string value.
                propertyDeclaration.InitDeclaration = InitDeclaration.Create(propertyDeclaration, string.Empty, true);
            }
        }

        /// <summary>
        /// Sets the basic properties required for the OTM object types. The type of the objects these properties are
        /// set on is expected to contain the properties so no checks are performed.
        /// </summary>
        /// <param name="objectType">The object type the basic properties are set for.</param>
        /// <param name="field">The LonType primitive field.</param>
        public void SetBasicProperties(IObjectType objectType, Primitive field)
        {
            // An empty type name makes SetProperty reuse the existing declaration's type and
            // return null if none exists, so these properties must already exist.
            this.SetProperty(objectType, "NetworkDataType", (int)field.NetworkDataType, string.Empty, "BASIC", "Type");
            this.SetProperty(objectType, "Size", field.Size, string.Empty, "BASIC", "Type");
        }

        /// <summary>
        /// Replaces the first occurrence of a string.
        /// </summary>
        /// <param name="source">The string to search in.</param>
        /// <param name="target">The string to replace.</param>
        /// <param name="replacement">The replacement string.</param>
        /// <returns>The string with the first occurrence replaced.</returns>
        private static string ReplaceFirst(string source, string target, string replacement)
        {
            var index = source.IndexOf(target, StringComparison.Ordinal);
            // Throws if target is absent, because IndexOf returns -1.
            return source.Remove(index, target.Length).Insert(index, replacement);
        }
    }
}
