namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml;
    using IntegrationObjects.Simple.Communication;
    using LonTypesLibrary;
    using LonTypesLibrary.Types;
    using Otm;
    using Otm.OperationContext;
    using Otm.Template;
    using Path = MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path;

    /// <summary>
    /// Helper class for managing DRF-related actions.
    /// </summary>
    public static class DrfHelper
    {
        /// <summary>
        /// Target this scope one lower.
        /// </summary>
        /// <param name="scope">The scope to be decreased.</param>
        /// <returns>The lower scope if the given scope is not SP.</returns>
        public static Scope DecreaseScope(Scope scope)
        {
            // The numeric value of the scope is stepped down by one; anything that would fall
            // below Mnp wraps to Worldwide, so Mnp and the lowest values both map to Worldwide.
            var intVal = (int)scope;
            intVal--;
            // Relies on the enum ordering where Mnp is the lowest value still worth decrementing
            // to, and Worldwide sits outside that lower run.
            if (intVal < (int)Scope.Mnp)
            {
                intVal = (int)Scope.Worldwide;
            }

            return (Scope)intVal;
        }

        /// <summary>
        /// Gets the scoped programm id.
        /// </summary>
        /// <param name="progId">The progress id.</param>
        /// <param name="scope">The scope.</param>
        /// <returns>The retrived DRF id in string format.</returns>
        public static string GetScopedProgramId(string progId, Scope scope)
        {
            // Expects a colon-separated id of eight two-digit groups, 23 characters long; shorter
            // input makes Remove throw for the Sns, Net and Mnp scopes.
            string scopedProgramId = progId;
            switch (scope)
            {
                case Scope.Sns:
                    // Keeps the first seven groups (21 characters) and zeroes the last, e.g.
                    // "80:00:0C:41:0A:04:04:1A" becomes "80:00:0C:41:0A:04:04:00".
                    scopedProgramId = scopedProgramId.Remove(21);
                    scopedProgramId += "00";
                    break;
                case Scope.Net:
                    // Keeps the first five groups (15 characters) and zeroes the last three.
                    scopedProgramId = scopedProgramId.Remove(15);
                    scopedProgramId += "00:00:00";
                    break;
                case Scope.Mnp:
                    // Keeps the first three groups (9 characters) and zeroes the last five.
                    scopedProgramId = scopedProgramId.Remove(9);
                    scopedProgramId += "00:00:00:00:00";
                    break;
                case Scope.Worldwide:
                    scopedProgramId = "00:00:00:00:00:00:00:00";
                    break;
                // Any other scope returns the id unchanged.
                default:
                    break;
            }

            return scopedProgramId;
        }

        /// <summary>
        /// Gets the user-modifiable types under a package.
        /// Compared to GetPackageChildrenOfType, this function also includes subpackages' children.
        /// </summary>
        /// <param name="operationContext">The read operation context.</param>
        /// <param name="serverPath">The server path.</param>
        /// <param name="parentPackageName">Full OTM name of the parent package.</param>
        /// <param name="baseTypeName">Type name of the base class, exluding the preceding scope.</param>
        /// <returns>All matching contents inside the package and subpackages.</returns>
        public static List<IInheritableType> GetPackageGrandchildrenOfType(IReadOperationContext operationContext, Path serverPath, string parentPackageName, string baseTypeName)
        {
            // A leading "public." is stripped so both the prefixed and unprefixed packages below
            // are searched exactly once.
            if (parentPackageName.StartsWith("public.", StringComparison.Ordinal))
            {
                parentPackageName = parentPackageName.Remove(0, 7);
            }

            // Look in both the all-public-types package and the MELSALIO.WorkStation.Lon types package.
            var parentPackageNames = new List<string>
                                     {
                                         "public." + parentPackageName,
                                         parentPackageName
                                     };
            // Keyed by type name so a type found in both packages is listed once; the first
            // package searched, the public one, wins.
            var distinctTypesDictionary = new Dictionary<string, IInheritableType>();
            foreach (var typeName in parentPackageNames)
            {
                var packagePath = OtmFullNameToPath(typeName, serverPath);
                var subPackages = operationContext.GetChildren<IClientObject>(packagePath, null);
                // A missing top-level package aborts the whole search with null rather than an
                // empty list, even if the other package had results.
                if (subPackages == null)
                {
                    return null;
                }

                // The cast in the foreach throws if a child of the package is not an
                // IPackageObject.
                foreach (IPackageObject subPackage in subPackages)
                {
                    if (subPackage == null)
                    {
                        continue;
                    }

                    var subPackageContents = operationContext.GetChildren<IClientObject>(subPackage.Path, null);
                    if (subPackageContents == null)
                    {
                        continue;
                    }

                    foreach (var objectInSubPackage in subPackageContents)
                    {
                        var iit = objectInSubPackage as IInheritableType;
                        // Abstract types are skipped because they cannot be instantiated as
                        // user-modifiable types.
                        if (iit == null || iit.IsAbstract)
                        {
                            continue;
                        }

                        // An empty base type name disables the IsA filter and keeps every concrete
                        // type.
                        if (!baseTypeName.Equals(string.Empty) && !iit.IsA(baseTypeName))
                        {
                            continue;
                        }

                        if (!distinctTypesDictionary.ContainsKey(iit.Name))
                        {
                            distinctTypesDictionary.Add(iit.Name, iit);
                        }
                    }
                }
            }

            var distinctTypesList = new List<IInheritableType>(distinctTypesDictionary.Values);

            return distinctTypesList;
        }

        /// <summary>
        /// Gets the user-modifiable types under the package.
        /// </summary>
        /// <param name="operationContext">The read operation context.</param>
        /// <param name="serverPath">The server path.</param>
        /// <param name="parentPackageName">Full OTM name of the parent package.</param>
        /// <param name="baseTypeName">Type name of the base class, exluding the preceding scope.</param>
        /// <returns>All matching contents inside the package.</returns>
        public static List<IInheritableType> GetPackageChildrenOfType(IReadOperationContext operationContext, Path serverPath, string parentPackageName, string baseTypeName)
        {
            if (parentPackageName.StartsWith("public.", StringComparison.Ordinal))
            {
                parentPackageName = parentPackageName.Remove(0, 7);
            }

            // Look in both the all-public-types package and the MELSALIO.WorkStation.Lon types package.
            var parentPackageNames = new List<string>
                                     {
                                         "public." + parentPackageName,
                                         parentPackageName
                                     };
            var distinctTypesDictionary = new Dictionary<string, IInheritableType>();
            foreach (var typeName in parentPackageNames)
            {
                var packagePath = OtmFullNameToPath(typeName, serverPath);
                var objectsInPackage = operationContext.GetChildren<IClientObject>(packagePath, null);
                if (objectsInPackage == null)
                {
                    return null;
                }

                // Every child here is cast to IPackageObject and then to IInheritableType, so a
                // child of another kind throws instead of being skipped.
                foreach (IPackageObject objectInPackage in objectsInPackage)
                {
                    if (objectInPackage == null)
                    {
                        continue;
                    }

                    var iit = (IInheritableType)objectInPackage;
                    if (iit.IsAbstract)
                    {
                        continue;
                    }

                    if (!baseTypeName.Equals(string.Empty) && !iit.IsA(baseTypeName))
                    {
                        continue;
                    }

                    if (!distinctTypesDictionary.ContainsKey(iit.Name))
                    {
                        distinctTypesDictionary.Add(iit.Name, iit);
                    }
                }
            }

            var distinctTypesList = new List<IInheritableType>(distinctTypesDictionary.Values);

            return distinctTypesList;
        }

        /// <summary>
        /// Makes path from OTM naming, drops the root repos.
        /// </summary>
        /// <param name="fullName">The full name of the OTM element.</param>
        /// <param name="serverPath">The path to the server.</param>
        /// <returns>A new path based on the server path.</returns>
        public static Path OtmFullNameToPath(string fullName, Path serverPath)
        {
            // a.b.c => a/b/c
            var workStationDefinitionsPath = fullName.Replace(".", "/");

            // G:/EXAMPLE/XDE/Definitions[PT_CONTAINER]/MELSALIO[PT_PACKAGE]/WorkStation[PT_PACKAGE]/Lon[PT_PACKAGE]/Types[PT_PACKAGE]/NeuronC[PT_PACKAGE]
            var otmWrapperTypesPath = serverPath
                .ServerPath
                .CreateNewChildPath("Definitions", PathTypeEnum.PT_CONTAINER)
                .CreateNewChildPath(workStationDefinitionsPath, PathTypeEnum.PT_PACKAGE);
            // Every dot becomes a path separator, so name segments must not contain dots
            // themselves.
            return otmWrapperTypesPath;
        }

        /// <summary>
        /// Retrieves a string LONTYPE resource in the specified scope
        /// and builds a new instance of DRF file contents.
        /// </summary>
        /// <param name="progId">The ProgramId is used to identifiy the Resource project for the LONTYPE.</param>
        /// <param name="drfScope">The scope used for retrieving the resources.</param>
        /// <param name="resourceIndex">Index of the LONTYPE string resource.</param>
        /// <param name="resourceScope">Scope of the resource.</param>
        /// <returns>The string resource in a specific language.</returns>
        public static string GetResource(
            ProgramId progId,
            ushort drfScope,
            ulong resourceIndex,
            ushort resourceScope)
        {
            return GetResource(
                progId,
                drfScope,
                resourceIndex,
                resourceScope,
                null);
        }

        /// <summary>
        /// Retrieves a string LONTYPE resource in the specified scope
        /// and builds a new instance of DRF file contents.
        /// </summary>
        /// <param name="progId">The ProgramId is used to identifiy the Resource project for the LONTYPE.</param>
        /// <param name="drfScope">The scope used for retrieving the resources.</param>
        /// <param name="resourceIndex">Index of the LONTYPE string resource.</param>
        /// <param name="resourceScope">Scope of the resource.</param>
        /// <param name="fallbackValue">In case the resource cannot be fetched.</param>
        /// <returns>The string resource in a specific language.</returns>
        public static string GetResource(
            ProgramId progId,
            ushort drfScope,
            ulong resourceIndex,
            ushort resourceScope,
            string fallbackValue)
        {
            string resourceString;

            // Resources at the DRF's own scope, or index 0, come from the shared resource table in
            // the standard locale; other scopes are looked up in local XML files keyed by the
            // scoped program id.
            if (drfScope == resourceScope || resourceIndex == 0)
            {
                var key = new MapKey(progId.Number, (uint)resourceIndex);
                resourceString = ResourceManager.GetResource((int)Language.StandardLocale(), key);
                // Trim is called directly, so this branch expects the resource manager never to
                // return null.
                resourceString = resourceString.Trim();
            }
            else
            {
                var pid = progId.ToString();
                var scope = (Scope)resourceScope;
                pid = GetScopedProgramId(pid, scope);

                var resourcePid = pid;
                resourceString = GetLocalDrfResource(resourcePid, resourceIndex);
            }

            // A null from the local lookup passes through CleanString unchanged, so the fallback
            // value is returned.
            resourceString = CleanString(resourceString);
            return resourceString ?? fallbackValue;
        }

        /// <summary>
        /// Replaces new lines with "." and space in strings.
        /// There is an issue in the OTM window and the .drf file does not cater to any line breaks.
        /// </summary>
        /// <param name="source">The string that need cleaning.</param>
        /// <returns>The cleaned string.</returns>
        private static string CleanString(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }

            // "\r\n" and "\n\r" are replaced before the single characters so a two-character break
            // yields one ". " and not two.
            return source
                .Replace("\r\n", ". ")
                .Replace("\n\r", ". ")
                .Replace("\n", ". ")
                .Replace("\r", ". ");
        }

        /// <summary>
        /// Read LON Local resource xml
        /// </summary>
        /// <param name="scopedProgId">ProgramIdScoped used as local resource key</param>
        /// <returns>flag to check if local resource file availability.</returns>
        public static bool ReadLocalResourceFile(string scopedProgId)
        {
            int resourceIndex = 0;
            string resourceValue = string.Empty;
            // Files are parsed once per scoped id and cached for the life of the process; later
            // edits to the file are not picked up.
            if (LocalResourceMap.ContainsKey(scopedProgId))
            {
                return true;
            }

            try
            {
                var dict = new Dictionary<int, string>();
                var workingDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (workingDirectory == null)
                {
                    throw new DrfImportException("Failed to get executable path.");
                }

                var scopedProgIDString = scopedProgId.Replace(":", string.Empty);
                // The file name uses the scoped id without colons, e.g.
                // "LONLocalResourceMap_80000C410A000000.xml", next to the executing assembly.
                var fullLocalResourcePath = System.IO.Path.Combine(workingDirectory, "LONLocalResourceMap_" + scopedProgIDString + ".xml");
                if (!File.Exists(fullLocalResourcePath))
                {
                    // A missing file is not an error; callers then fall back to null.
                    return false;
                }

                using XmlTextReader reader = new XmlTextReader(fullLocalResourcePath);
                // Disabling the resolver stops the reader from fetching external DTDs or entities.
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    // Any element with attributes yields an entry; resourceIndex and resourceValue
                    // are not reset between elements, so an element lacking one attribute reuses
                    // the previous element's value.
                    if (reader.NodeType == XmlNodeType.Element && reader.HasAttributes)
                    {
                        for (var i = 0; i < reader.AttributeCount; i++)
                        {
                            reader.MoveToAttribute(i);

                            if (reader.Name.Equals("ResourceIndex", StringComparison.OrdinalIgnoreCase))
                            {
                                // Parsed as a short, so indexes above 32767 throw and surface as a
                                // DrfImportException.
                                resourceIndex = short.Parse(reader.Value, CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name.Equals("ResourceValue", StringComparison.OrdinalIgnoreCase))
                            {
                                resourceValue = reader.Value;
                            }
                        }

                        // On duplicate indexes the first occurrence is kept.
                        if (false == dict.ContainsKey(resourceIndex))
                        {
                            dict.Add(resourceIndex, resourceValue);
                        }

                        // Returns the reader from the attributes to the element so Read continues
                        // with the next node.
                        reader.MoveToElement();
                    }
                }

                LocalResourceMap.Add(scopedProgId, dict);
                return true;
            }
            catch (Exception exc)
            {
                // Any failure while reading, including parse errors, is wrapped so callers see a
                // single exception type.
                throw new DrfImportException("Failed to load local resource file.", exc);
            }
        }

        /// <summary>
        /// Read LON Local resource"
        /// </summary>
        /// <param name="scopedProgId">ProgramIdScoped used as local resource key</param>
        /// <param name="resourceIndex">resource index</param>
        /// <returns>resource string</returns>
        public static string GetLocalDrfResource(string scopedProgId, ulong resourceIndex)
        {
            if (!ReadLocalResourceFile(scopedProgId))
            {
                return null;
            }

            Dictionary<int, string> myDict;
            if (!LocalResourceMap.TryGetValue(scopedProgId, out myDict))
            {
                return null;
            }

            string resourceValue;
            // The ulong index is cast to int, so values above int.MaxValue wrap and will not match
            // stored keys.
            if (myDict.ContainsKey((int)resourceIndex) && myDict.TryGetValue((int)resourceIndex, out resourceValue))
            {
                return resourceValue;
            }

            return null;
        }

        /// <summary>
        /// Transforms a full type name for LonType to a progid without colons. This will only transform the type names in public.lon.types.
        /// </summary>
        /// <param name="typeName">The full name in the LonTypes folder.</param>
        /// <param name="separateByColon">Optional. Use colons or not in the output.</param>
        /// <returns>Progid. null if typeName is an invalid format.</returns>
        public static string TypeNameToProgramId(string typeName, bool separateByColon = true)
        {
            // public.lon.types.020B15F200000000.UserBase.pt.ChangeableProgIDType
            var regex = new Regex(@"public\.lon\.types\.([0-9a-zA-Z]+)\..*", RegexOptions.IgnoreCase);
            // The id group is the segment right after "public.lon.types." and must be
            // alphanumeric; matching is case-insensitive.
            var match = regex.Match(typeName);

            if (match.Success)
            {
                var progID = match.Groups[1].Value;

                // The "standard" package maps to the all-zero program id.
                if (progID.ToUpperInvariant().Equals("STANDARD"))
                {
                    if (!separateByColon)
                    {
                        return "00:00:00:00:00:00:00:00".Replace(":", string.Empty);
                    }

                    return "00:00:00:00:00:00:00:00";
                }

                // Verify that the length of the resulting string is 16.
                if (progID.Length != 16)
                {
                    return null;
                }

                // Add colons for readability.
                // String.Insert(Int32, String) is surprisingly hard to write one-liners for, here instead:
                var result = string.Format(
                    "{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}",
                    progID.Substring(0, 2),
                    progID.Substring(2, 2),
                    progID.Substring(4, 2),
                    progID.Substring(6, 2),
                    progID.Substring(8, 2),
                    progID.Substring(10, 2),
                    progID.Substring(12, 2),
                    progID.Substring(14, 2));
                // For example "020B15F200000000" becomes "02:0B:15:F2:00:00:00:00", or stays as
                // given when colons are not wanted.
                if (!separateByColon)
                {
                    return result.Replace(":", string.Empty);
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Gets the drf MAP.
        /// </summary>
        /// <param name="operationContext">The read operation context.</param>
        /// <param name="serverPath">The path of otm server</param>
        /// <param name="typesPath">otm children path</param>
        /// <returns>The latest drf MAP.</returns>
        public static Stream GetMapTable(IReadOperationContext operationContext, Path serverPath, string typesPath)
        {
            if (typesPath.StartsWith("public.", StringComparison.Ordinal))
            {
                typesPath = typesPath.Remove(0, 7);
            }

            // drf maps are after OTM 24 in MELSALIO.WorkStation.Lon  while older organisations are in public.Lon
            // first look into MELSALIO.WorkStation.Lon org for versions of MAPS
            var typeName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", string.Empty, typesPath);
            // The format with an empty prefix yields the name without "public.", so the newer
            // location is searched first.
            var searchTypes = operationContext.GetChildren<IClientObject>(OtmFullNameToPath(typeName, serverPath), null);

            // StartsWith here is culture-sensitive and case-sensitive; only children named like
            // "drf_v002_14" count as map types.
            var types = (searchTypes ?? new List<IClientObject>()).Where(item => item.Name.StartsWith("drf_v")).ToList();

            // if latest drf maps are not present look into olderlocation- publc.lon
            if (!types.Any())
            {
                // Only when the newer location holds no maps is the "public." package searched.
                typeName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", "public.", typesPath);
                searchTypes = operationContext.GetChildren<IClientObject>(OtmFullNameToPath(typeName, serverPath), null);

                types = (searchTypes ?? new List<IClientObject>()).Where(item => item.Name.StartsWith("drf_v")).ToList();
            }

            if (!types.Any())
            {
                return null;
            }

            // The choice is null if any candidate name cannot be parsed as a version.
            var latestType = GetLatestType(types) as IObjectType;
            if (latestType == null)
            {
                return null;
            }

            var propertyDeclaration = latestType.GetPropertyDeclaration("MAP") as IPropertyDeclaration;
            if (propertyDeclaration == null)
            {
                return null;
            }

            var fileStream = propertyDeclaration.GetFileReadStream();
            // An empty file stream is treated the same as no map.
            if (fileStream == null || fileStream.Length <= 0)
            {
                return null;
            }

            return fileStream;
        }

        /// <summary>
        /// Picks the highest major version, then the highest revision; names must be "drf_v"
        /// followed by two numeric parts joined by "_".
        /// </summary>
        private static IClientObject GetLatestType(IEnumerable<IClientObject> types)
        {
            if (types == null)
            {
                return null;
            }

            IClientObject latestType = null;
            foreach (var type in types)
            {
                if (latestType == null)
                {
                    latestType = type;
                    continue;
                }

                try
                {
                    // type ex: drf_v002_13 or drf_v002_14
                    var currentVersion = type.Name.Remove(0, 5);
                    int current = int.Parse(currentVersion.Split('_')[0]);
                    int currentRevision = int.Parse(currentVersion.Split('_')[1]);

                    var latestVersion = latestType.Name.Remove(0, 5);
                    int latest = int.Parse(latestVersion.Split('_')[0]);
                    int latestRevision = int.Parse(latestVersion.Split('_')[1]);

                    // Comparison is numeric, so "drf_v010_1" beats "drf_v002_99".
                    if (current > latest)
                    {
                        latestType = type;
                    }
                    else if (current == latest && currentRevision > latestRevision)
                    {
                        latestType = type;
                    }
                }
                catch (ArgumentNullException)
                {
                    // If a version substring is null.
                    return null;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // If a name is shorter than the "drf_v" prefix.
                    return null;
                }
                catch (IndexOutOfRangeException)
                {
                    // If there is less than two segments to a version string.
                    return null;
                }
                catch (FormatException)
                {
                    // If a version segment is not a number.
                    return null;
                }
            }

            return latestType;
        }

        #region Fields

        /// <summary>
        /// Resource map declration for local resource file.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, string>> LocalResourceMap = new Dictionary<string, Dictionary<int, string>>();

        #endregion
    }
}
