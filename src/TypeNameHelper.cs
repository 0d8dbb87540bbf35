/*
 * Renames imported LON types to names built from generated GUIDs, then rewrites the references
 * between them. UpdateTypeNames first splits the incoming types into five kind lists. It then
 * renames property types, enumerations, NVTs, CPTs and FPTs in that order, recording each
 * old-to-new full name in a map per kind. Later passes read the maps filled by earlier ones: NVT
 * and CPT variables are retyped through the property and enumeration maps, a CPT's
 * ReferenceNvtType through the NVT map, and FPT references through the NVT and CPT maps. The lists
 * and maps live on the instance and are never cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MELSALIO.WorkStation.Lon.Common;
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using MELSALIO.WorkStation.Otm.Template.InitContainer;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    public class TypeNameHelper
    {
        /// <summary>
        /// Written as the two digits "01" into both the type id GUID and the version GUID.
        /// </summary>
        public const int LonVariantId = 1;

        #region fields

        private readonly IOperationContext operationContext;
        /// <summary>
        /// Filled by SortTypes, one list per kind; types of any other class, and names ending in
        /// "~", land in none of them.
        /// </summary>
        private readonly IList<IImportableType> propertyTypes;
        private readonly IList<IImportableType> enumerationTypes;
        private readonly IList<IImportableType> nvtTypes;
        private readonly IList<IImportableType> cptTypes;
        private readonly IList<IImportableType> fptTypes;

        /// <summary>
        /// Each map takes a type's full name before renaming to its new name. FPT renames are not
        /// recorded in any map.
        /// </summary>
        private readonly Dictionary<string, string> propertyTypeNameMap;
        private readonly Dictionary<string, string> enumerationTypeNameMap;
        private readonly Dictionary<string, string> nvtTypeNameMap;
        private readonly Dictionary<string, string> cptTypeNameMap;
        #endregion

        #region constructor
        public TypeNameHelper(IOperationContext operationContext)
        {
            this.operationContext = operationContext;

            this.propertyTypes = new List<IImportableType>();
            this.enumerationTypes = new List<IImportableType>();
            this.nvtTypes = new List<IImportableType>();
            this.cptTypes = new List<IImportableType>();
            this.fptTypes = new List<IImportableType>();

            this.propertyTypeNameMap = new Dictionary<string, string>();
            this.enumerationTypeNameMap = new Dictionary<string, string>();
            this.nvtTypeNameMap = new Dictionary<string, string>();
            this.cptTypeNameMap = new Dictionary<string, string>();
        } 
        #endregion

        #region metods

        /// <summary>
        /// Map keys must be unique. Two types with the same full name, or a second call on the same
        /// instance (the lists keep their earlier entries), make Dictionary.Add throw an
        /// ArgumentException.
        /// </summary>
        public void UpdateTypeNames(IList<IImportableType> types)
        {
            this.SortTypes(types);

            this.UpdatePropertyTypes();
            this.UpdateEnumerationTypes();
            this.UpdateNvtTypes();
            this.UpdateCptTypes();
            this.UpdateFptTypes();
        }

        private void UpdatePropertyTypes()
        {
            foreach (IImportableType propertyType in this.propertyTypes)
            {
                string newTypeName = this.UpdateTypeName(propertyType);
                this.propertyTypeNameMap.Add(propertyType.FullOtmName, newTypeName);
            }
        }

        private void UpdateEnumerationTypes()
        {
            foreach (IImportableType enumerationType in this.enumerationTypes)
            {
                string newTypeName = this.UpdateTypeName(enumerationType);
                this.enumerationTypeNameMap.Add(enumerationType.FullOtmName, newTypeName);
            }
        }

        private void UpdateNvtTypes()
        {
            foreach (IImportableType nvtType in this.nvtTypes)
            {
                // The old name is read before UpdateTypeName renames the object, so the map key is
                // the name other types still refer to.
                var oldTypeName = nvtType.FullOtmName;
                string newTypeName = this.UpdateTypeName(nvtType);
                this.nvtTypeNameMap.Add(oldTypeName, newTypeName);

                // Runs after the rename, so the object is looked up under its new name.
                this.UpdateVariableTypeNames(newTypeName);
            }
        }

        private void UpdateCptTypes()
        {
            foreach (IImportableType cptType in this.cptTypes)
            {
                var oldTypeName = cptType.FullOtmName;
                string newTypeName = this.UpdateTypeName(cptType);
                this.cptTypeNameMap.Add(oldTypeName, newTypeName);

                this.UpdateVariableTypeNames(newTypeName);

                // Fetched by the new name because the object has already been renamed above.
                IObjectType cpt = (IObjectType)this.operationContext.GetObject(DrfHelper.OtmFullNameToPath(newTypeName, this.operationContext.DefaultServerPath));
                IParameterPropertyDeclaration referenceNvtType = (IParameterPropertyDeclaration) cpt.GetPropertyDeclaration("ReferenceNvtType");

                // The init value holds an NVT full name. It is replaced only when that NVT was
                // renamed in this run; otherwise it stays as is.
                string newTypeReference = this.FindNewTypeName((string)referenceNvtType.InitValue, this.nvtTypeNameMap);
                if (newTypeReference != null)
                {
                    referenceNvtType.InitDeclaration = InitDeclaration.Create(referenceNvtType, newTypeReference, false);
                }
            }
        }

        private void UpdateFptTypes()
        {
            foreach (IImportableType fptType in this.fptTypes)
            {
                string newTypeName = this.UpdateTypeName(fptType);

                IObjectType fpt = (IObjectType)this.operationContext.GetObject(DrfHelper.OtmFullNameToPath(newTypeName, this.operationContext.DefaultServerPath));

                foreach (IDeclaredInstanceDeclaration declaredInstanceDeclaration in fpt.DeclaredInstances)
                {
                    // Reference holds the full name of the NVT or CPT this instance points to.
                    string oldRefernce = (string)declaredInstanceDeclaration.GetPropertyInstanceDeclaration("Reference").Value;
                    string newReference = null;
                    // Instances of any other type keep newReference null and are left unchanged.
                    if (declaredInstanceDeclaration.TypeName.Equals("lon.types.NVTReference"))
                    {
                        newReference = this.FindNewTypeName(oldRefernce, this.nvtTypeNameMap);
                    }
                    else if (declaredInstanceDeclaration.TypeName.Equals("lon.types.CPTReference"))
                    {
                        newReference = this.FindNewTypeName(oldRefernce, this.cptTypeNameMap);
                    }

                    if (newReference != null)
                    {
                        declaredInstanceDeclaration.CreatePropertyInstanceDeclaration("Reference", false, newReference);
                    }
                }
            }
        }

        /// <summary>
        /// ConstructTypeName runs first and reads the type's content under its old name. The
        /// version hash is therefore taken before renaming and before any variables are retyped.
        /// The object is then fetched by its old path and renamed.
        /// </summary>
        private string UpdateTypeName(IImportableType type)
        {
            var newTypeName = this.ConstructTypeName(type);
            var packageTypeObject = (IPackageObject)this.operationContext.GetObject(DrfHelper.OtmFullNameToPath(type.FullOtmName, this.operationContext.DefaultServerPath));
            TypeId.RenameType(this.operationContext, packageTypeObject, newTypeName);

            return newTypeName;
        }

        private void UpdateVariableTypeNames(string fullOtmName)
        {
            IObjectType objectType = (IObjectType)this.operationContext.GetObject(DrfHelper.OtmFullNameToPath(fullOtmName, this.operationContext.DefaultServerPath));
            // Only declarations in the TreeGroup group of the TreeTab tab are retyped.
            IList<IPropertyBaseDeclaration> variables = objectType.GetPropertyTabDeclaration("TreeTab").GetPropertyGroupDeclaration("TreeGroup").GetPropertyDeclarations();
            foreach (IPropertyBaseDeclaration variable in variables)
            {
                string variableTypeName = variable.TypeName;

                // The property map is searched before the enumeration map. A name found in neither
                // leaves the variable type unchanged.
                string newTypeName = this.FindNewTypeName(variableTypeName, this.propertyTypeNameMap, this.enumerationTypeNameMap);
                if (!string.IsNullOrEmpty(newTypeName))
                {
                    variable.TypeName = newTypeName;
                }
            }
        }

        /// <summary>
        /// Returns the mapped name from dictionary1 if it has the key, else from dictionary2, else
        /// null; a null or empty name returns null without any lookup. Example: with "a"→"b" only
        /// in dictionary2, "a" gives "b".
        /// </summary>
        private string FindNewTypeName(string oldTypeName, Dictionary<string, string> dictionary1, Dictionary<string, string> dictionary2 = null)
        {
            if (string.IsNullOrEmpty(oldTypeName))
            {
                return null;
            }

            if (dictionary1.ContainsKey(oldTypeName))
            {
                return dictionary1[oldTypeName];
            }
            
            if (dictionary2 != null && dictionary2.ContainsKey(oldTypeName))
            {
                return dictionary2[oldTypeName];
            }

            return null;
        }

        private void SortTypes(IEnumerable<IImportableType> types)
        {
            foreach (IImportableType type in types)
            {
                // Types whose name ends in "~" are skipped, so they are never renamed or mapped.
                if (type.Name.EndsWith("~"))
                {
                    continue;
                }

                // Types matching none of the five classes are dropped.
                if (type is ImportablePropertyType)
                {
                    this.propertyTypes.Add(type);
                }
                else if (type is ImportableEnumeration)
                {
                    this.enumerationTypes.Add(type);
                }
                else if (type is ImportableCpt)
                {
                    this.cptTypes.Add(type);
                }
                else if (type is ImportableNvt)
                {
                    this.nvtTypes.Add(type);
                }
                else if (type is ImportableFpt)
                {
                    this.fptTypes.Add(type);
                }
            }
        }

        private string ConstructTypeName(IImportableType type)
        {
            var id = ConstructTypeId(type);
            var version = this.ConstructVersionId(type);

            string typeNameBase = DrfHelper.TypeNameToProgramId(type.FullOtmName, false);
            // With no version, the format still adds a trailing underscore, which TrimEnd removes.
            // Base X and id g give "public.lon.X.g_", then "public.lon.X.g"; the id ends in a hex
            // digit, so only that underscore goes.
            if (version == null)
            {
                string forwardCompatibleName = string.Format(CultureInfo.InvariantCulture, "public.lon.{0}.{1}_{2}", typeNameBase, id, string.Empty);
                return forwardCompatibleName.TrimEnd('_');
            }

            // The versioned form is public.lon.{base}.{id}_{version}, with both GUIDs in the
            // default hyphenated format.
            return string.Format(CultureInfo.InvariantCulture, "public.lon.{0}.{1}_{2}", typeNameBase, id, version);
        }

        /// <summary>
        /// Builds 32 hex digits for the Guid(string) constructor: 2 for the kind, 14 from the base,
        /// "01" for the variant, 2 more from the base, 8 for the index and 4 zeros. The base needs
        /// at least 16 characters or Substring throws, and every digit must be hex or Guid throws
        /// FormatException. Example: an NVT (2) with index 5 gives "02" + base[0..14] + "01" +
        /// base[14..16] + "00000005" + "0000".
        /// </summary>
        private static string ConstructTypeId(IImportableType type)
        {
            string typeNameBase = DrfHelper.TypeNameToProgramId(type.FullOtmName, false);
            StringBuilder buider = new StringBuilder();
            buider.Append(GetDrfType(type).ToString("00"));

            buider.Append(typeNameBase.Substring(0, 14));
            buider.Append(LonVariantId.ToString("00"));
            buider.Append(typeNameBase.Substring(14, 2));

            // An index above 99999999 or below zero gives more than 8 characters, and the Guid
            // parse then fails.
            buider.Append(type.Index.ToString("00000000"));

            buider.Append("0000"); // TypeMajorVersion

            return new Guid(buider.ToString()).ToString();
        }

        /// <summary>
        /// Property types get no version. For others the version is 8 hex digits of content hash, 8
        /// zeros, "01" and 14 zeros, again 32 digits for the Guid parse.
        /// </summary>
        private string ConstructVersionId(IImportableType type)
        {
            if (type is ImportablePropertyType)
            {
                // Versionless...
                return null;
            }

            StringBuilder buider = new StringBuilder();
            buider.Append(this.GetCanonicalXmlHash(type)); // VersionIdLo
            buider.Append("00000000"); // DrfId
            buider.Append(LonVariantId.ToString("00"));

            buider.Append("00000000000000"); // Reserved

            return new Guid(buider.ToString()).ToString();
        }

        private string GetCanonicalXmlHash(IImportableType type)
        {
            // Enumerations are fetched as property types and everything else as object types; both
            // are serialized the same way.
            string xml;
            if (type is ImportableEnumeration)
            {
                IPropertyType enumeration = (IPropertyType)this.operationContext.GetObject(DrfHelper.OtmFullNameToPath(type.FullOtmName, this.operationContext.DefaultServerPath));
                xml = enumeration.SerializeComl(false);
            }
            else
            {
                IObjectType objectType = (IObjectType)this.operationContext.GetObject(DrfHelper.OtmFullNameToPath(type.FullOtmName, this.operationContext.DefaultServerPath));
                xml = objectType.SerializeComl(false);
            }

            // The canonical XML is hashed to 4 bytes, which become the 8 hex digits at the start
            // of the version id.
            return TypeNameHelper.GetHash(TypeId.GetCanonicalXml(xml), 4);
        }

        /// <summary>
        /// The UTF-8 bytes of str are hashed by TypeId.CalculateHash into a buffer of size bytes,
        /// then written as 2*size lowercase hex digits.
        /// </summary>
        private static string GetHash(string str, int size)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);
            byte[] hash = new byte[size];

            TypeId.CalculateHash(data, hash);

            return TypeNameHelper.ByteArrayToHexString(hash);
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so {0x0a, 0xff} gives "0aff"; a null array
        /// gives the text "null".
        /// </summary>
        private static string ByteArrayToHexString(byte[] data)
        {
            if (data == null)
            {
                return "null";
            }

            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (var b in data)
            {
                sb.AppendFormat("{0:x2}", b);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The value becomes the first two digits of the type id. Items in the sorted lists always
        /// match one of these checks, so they never get -1.
        /// </summary>
        private static int GetDrfType(IImportableType type)
        {
            if (type is ImportableFpt)
            {
                return (int)DrfTypeIdentifier.Fpt;
            }

            if (type is ImportableCpt)
            {
                return (int)DrfTypeIdentifier.Cpt;
            }

            if (type is ImportableNvt)
            {
                return (int)DrfTypeIdentifier.Nvt;
            }

            if (type is ImportableEnumeration)
            {
                return (int)DrfTypeIdentifier.Enumeration;
            }

            if (type is ImportablePropertyType)
            {
                return (int)DrfTypeIdentifier.PropertyType;
            }

            return -1;
        }

        #endregion

        /// <summary>
        /// Every value fits in two digits, matching the "00" format used in ConstructTypeId.
        /// </summary>
        public enum DrfTypeIdentifier
        {
            Fpt = 0,
            Cpt = 1,
            Nvt = 2,
            Enumeration = 3,
            PropertyType = 4
        }
    }
}
