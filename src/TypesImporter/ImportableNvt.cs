/*
 * Imports a DRF network variable type (NVT) as an object type. Each field of the NVT's container
 * becomes a declared instance, with nested instances for structures and unions. Before the fields
 * are walked, two layouts are detected and rewritten: a union of "Reference" and "Presentation",
 * and one specific string encode/decode table. Both also get the standard-NV interface. On a
 * re-import of a known type, the old declared instances are removed first. Each field's instance
 * copies the property declarations of the field's own type and gets its ByteOffset from the
 * field's start byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class ImportableNvt : ImportableType
    {
        /// <summary>
        /// Kept protected so subclasses can read the DRF data; ImportableCpt casts it to Cpt.
        /// </summary>
        protected Nvt nvt;

        public ImportableNvt(string name, Nvt nvt)
            : base(name)
        {
            this.nvt = nvt;
        }

        public override bool IsRemoved()
        {
            // Only a "~" in the NVT's type name marks it as removed.
            return FullOtmName.Contains("~");
        }

        public override string FullOtmName
        {
            get { return nvt.TypeName; }
        }

        /// <summary>
        /// Plain NVTs use LonTypesNvt as the base type for newly created object types.
        /// </summary>
        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path serverPath)
        {
            return Import(operationContext, knownTypes, out importedType, out message, serverPath, LonTypeConstants.LonTypesNvt);
        }

        /// <summary>
        /// Shared by NVT and CPT imports; baseTypeName is only used when the type is not yet known.
        /// The error text is always left empty.
        /// </summary>
        public bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string error, Path serverPath, string baseTypeName)
        {
            var type = FullOtmName;
            error = string.Empty;

            // The flag records that the type already existed, so its old declared instances are
            // removed before the fields are added again.
            var updating = false;
            IObjectType objectType;
            if (knownTypes.IsTypeKnown(type))
            {
                objectType = (IObjectType)operationContext.GetObject(DrfHelper.OtmFullNameToPath(type, serverPath));
                updating = true;
            }
            else
            {
                // add object type for NVT
                objectType = operationContext.CreatePublicObjectType(serverPath, type, baseTypeName);
                knownTypes.AddType(type);
            }
            // These default to the NVT's own container and index; the two special layouts below
            // may replace them.
            var container = nvt.Container;
            var index = nvt.Index;

            if (IsStandardReference(nvt.Container.Fields))
            {
                objectType.AddInterfaceType("lon.types.IBehaveAsStandardNV");
                // The index is read from the Reference member and the fields from the
                // Presentation member, in whichever order IsStandardReference matched them.
                var union = (Container)nvt.Container.Fields[0];
                // For example, with fields [Presentation, Reference], reference is 1, so the index
                // is read from Fields[1] and the container becomes Fields[0].
                var reference = union.Fields[0].Name.Equals("Reference") ? 0 : 1;
                index = ((LonStructure)union.Fields[reference]).ReferenceNvtIndex;
                container = (Container)union.Fields[1 - reference];
            }

            // The check reads nvt.Container, not the local container, so it runs on the original
            // layout even after a standard-reference match.
            if(IsEncodeDecode(nvt.Container.Fields))
            {
                objectType.AddInterfaceType("lon.types.IBehaveAsStandardNV");
                var name = nvt.Container.Fields[0].Name;
                // This rewrites the NVT's own container in place, so the change lasts beyond this
                // call. When container was not replaced above, it is the same object, and
                // AddContainer will see only the new string field.
                nvt.Container.Clear();
                nvt.Container.AddField(new LonString(DataType.Combined, 255, name));
                nvt.Container.Fields[0].TypeName = "lon.types.standard.flds.String_max255";
                nvt.Container.Fields[0].Name = name;
                nvt.Container.Fields[0].Description = name;
                index = 36; // "String_max255" nvt
            }

            objectType.DisplayName = nvt.Name == string.Empty ? "<Empty name>" : nvt.Name;
            objectType.Description = nvt.Description == string.Empty ? objectType.DisplayName : nvt.Description;
            
            // Obsolete is reset to 0 on every import. Index gets the index chosen above, which may
            // be the referenced NVT's index rather than the NVT's own.
            SetProperty(objectType, "Obsolete", 0, string.Empty, "NV", "NVGENERAL");
            SetProperty(objectType, "Index", index, string.Empty, "BASIC", "DRF");
            
            if (updating)
            {
                // The instances are removed before AddContainer runs. Otherwise fields already
                // declared would make CreateInstanceDeclaration throw and be skipped, leaving
                // stale instances.
                RemoveDeclaredInstances(objectType);
            }
            // A null parent puts the container's fields on the object type itself as top-level
            // instances.
            AddContainer(container, operationContext, objectType, null, serverPath);
            
            importedType = objectType;
            // Verbs are inherited only after all instances have been declared.
            operationContext.InheritVerbs(objectType);
            
            return true;

        }

        /// <summary>
        /// Removes each currently declared instance from the type by name.
        /// </summary>
        public static void RemoveDeclaredInstances(IObjectType objectType)
        {
            var declaredInstances = objectType.DeclaredInstances;

            for (var i = 0; i < declaredInstances.Count; i++)
            {
                objectType.RemoveDeclaredInstance(declaredInstances[i].Name);
            }
        }


        /// <summary>
        /// Fields are added in container order. Nesting comes from AddField calling back here for
        /// structure and union fields.
        /// </summary>
        public void AddContainer(IContainer container, IOperationContext operationContext, IObjectType objectType, DeclaredInstanceDeclaration parent, Path serverPath)
        {
            var fields = container.Fields;
            foreach (var field in fields)
            {
                AddField(operationContext, objectType, parent, field, serverPath);
            }
            
        }

        public void AddField(IOperationContext operationContext, IObjectType objectType, DeclaredInstanceDeclaration parent, IField field, Path serverPath)
        {
            
            var type = field.TypeName;
            var path = DrfHelper.OtmFullNameToPath(type, serverPath);
            
            // The field's type name is resolved to an object type under serverPath; when nothing
            // is found there, the field is skipped without an instance.
            var targetType = (IObjectType)operationContext.GetObject(path);
            if (targetType != null)
            {
                var name = field.Name;
                if (name.EndsWith("~"))
                {
                    // drop removed fields
                    return;
                }
                name = name.Replace("/", " "); // slashes (and other chars) are not allowed in name strings, OTM makes errors by replacing these chars with space
                // For example, "Temp/Set.pt*" becomes "Temp Set.pt*", then "Temp Set.pt", then
                // "Temp Setpt".
                name = name.Replace("*", "");
                name = name.Replace(".", "");   
                name = name.Replace("\"", "");
                name = name.Replace("'", "");

                long decFlags = 0x4035;

                if (field.IsHidden)
                {
                    // The hidden bit is OR'd into the base flags, so 0x4035 becomes 0x4037.
                    decFlags |= 2; // OIFLAG_HIDDEN
                }

                IDeclaredInstanceDeclaration instance = null;

                try
                {
                    // Top-level fields are declared on the object type from the target type
                    // object. Nested fields are declared on the parent instance, using the
                    // target's full name.
                    instance = parent == null
                                   ? objectType.CreateInstanceDeclaration(targetType, name, field.Description, decFlags)
                                   : parent.CreateInstanceDeclaration((targetType).FullName, name, field.Description, decFlags, false); // children should follow parent path
                }
                catch (InvalidOperationException)
                {
                    // an instance with the specified name is already declared
                    return;
                }

                // Structure and union fields recurse with this instance as parent, so their
                // members are declared beneath it before this instance's own properties are
                // copied.
                if (field.BaseTypeName == "lon.types.Structure" || 
                    field.BaseTypeName == LonTypeConstants.LonTypesUnion)
                {
                    AddContainer((Container)field, operationContext, objectType, (DeclaredInstanceDeclaration)instance, serverPath);
                }

                // Every property declaration of the field's type is copied onto the instance with
                // its initial value, except the four names CopyProperties leaves out.
                var targetProperties = ((IPropertyOwnerType)targetType).GetPropertyDeclarations();
                CopyProperties(instance, targetProperties);

                var byteOffset = instance.GetPropertyInstanceDeclaration("ByteOffset");

                // ByteOffset is set only when the instance has such a property, normally one
                // copied from the field's type; a start byte of 4 is written as "4", independent
                // of the current culture.
                if (byteOffset != null)
                {
                    byteOffset.Value = field.StartByte.ToString(CultureInfo.InvariantCulture);
                }
            }
        }


    /// <summary>
    /// Skips the TYPE, NAME, DESCR and OIFLAGS declarations and creates an instance property for
    /// each other one, using its InitValue. Each item is cast to IPropertyDeclaration.
    /// </summary>
    private static void CopyProperties(IDeclaredInstanceDeclaration inst, IEnumerable<IPropertyBaseDeclaration> props)
        {
            foreach (IPropertyDeclaration propDecl in props)
            {
                if (!propDecl.Name.Equals("TYPE")
                    && !propDecl.Name.Equals("NAME")
                    && !propDecl.Name.Equals("DESCR")
                    && !propDecl.Name.Equals("OIFLAGS"))
                {
                    inst.CreatePropertyInstanceDeclaration(propDecl.Name, false, propDecl.InitValue);
                }
            }

        }

        /// <summary>
        /// True only when the first field is a LonArray container named "Stbl_StrEncDec" with
        /// exactly 31 fields, inside an NVT named "UNVT_Stbl_StrEncDec". It is an instance method
        /// because it reads nvt.Name.
        /// </summary>
        private bool IsEncodeDecode(IList<IField> fields)
        {
            if (IsContainer(fields))
            {
                var container = (Container)fields[0];
                fields = container.Fields;

                if (container is LonArray &&
                    fields != null &&
                    fields.Count == 31 &&
                    nvt.Name.Equals("UNVT_Stbl_StrEncDec") &&
                    container.Name.Equals("Stbl_StrEncDec"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when the first field is a Union with exactly two fields named "Reference" and
        /// "Presentation", in either order.
        /// </summary>
        private static bool IsStandardReference(IList<IField> fields)
        {
            if (IsContainer(fields))
            {
                var unionDeclaration = (Container)fields[0];
                fields = unionDeclaration.Fields;

                if (unionDeclaration is Union &&
                    fields != null &&
                    fields.Count == 2)
                {
                    if (fields[0].Name.Equals("Reference") && fields[1].Name.Equals("Presentation") ||
                        fields[0].Name.Equals("Presentation") && fields[1].Name.Equals("Reference"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null or empty list gives false; only the first field is checked for the container
        /// instance type.
        /// </summary>
        private static bool IsContainer(IList<IField> fields)
        {
            return fields != null &&
                   fields.Count > 0 &&
                   fields[0].IsInstanceType == InstanceType.Container; // indicates DRF declaration of standard nv structure
        }
    }
}
