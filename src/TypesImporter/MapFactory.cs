/*
 * Collects variable maps in static state, keyed by upper-cased program ID, and stores each one as
 * the MAP property of an object type. CreateMap registers a map together with its version.
 * AddVariable makes the map for a program ID current and adds a variable to it, and AddField
 * appends to that map's last variable, so the expected order is CreateMap, AddVariable, then
 * AddField. SaveAll serializes each map to XML bytes, finds or creates the matching public object
 * type, writes the bytes into its MAP property, and returns only the types it had to create.
 * Nothing in this class ever resets the stored maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;
using Path = MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public static class MapFactory
    {
        /// <summary>
        /// The map chosen by the latest AddVariable; AddField writes to this map.
        /// </summary>
        private static LonVariableMap currentMap;
        /// <summary>
        /// Created on the first GetMap call. It is null until then, which SaveAll treats as nothing
        /// to save.
        /// </summary>
        private static IDictionary<string, LonVariableMap> maps;

        public static void CreateMap(string newProgramId, string newVersion)
        {
            GetMap(newProgramId, newVersion);
        }

        public static void AddVariable(string name, string programId)
        {
            // An unknown program ID creates a new map with an empty version, because no version is
            // passed here. A null ID sets currentMap to null, so this call and later AddField
            // calls add nothing.
            currentMap = GetMap(programId);
            if(currentMap == null)
            {
                return;
            }

            currentMap.AddVariable(name);
        }

        public static void AddField(string oldName, string newName)
        {
            // A field is dropped when no AddVariable has run, or when the last one had a null
            // program ID.
            if(currentMap == null)
            {
                return;
            }

            currentMap.AddField(oldName, newName);
        }

        public static IList<IObjectType> SaveAll(Path serverPath, IOperationContext context)
        {
            var savedTypes = new List<IObjectType>();
            if(maps != null)
            {
                bool typeWasCreated;
                foreach(var pair in maps)
                {
                    var typeForSaving = Save(serverPath, context, pair.Value, out typeWasCreated);
                    // Types that already existed still get the new bytes written, but they are
                    // left out of the returned list.
                    if(typeWasCreated)
                    {
                        savedTypes.Add(typeForSaving);
                    }
                }
            }

            return savedTypes;
        }

        private static IObjectType Save(Path serverPath, IOperationContext context, LonVariableMap map, out bool typeWasCreated)
        {
            if(map == null)
            {
                typeWasCreated = false;
                return null;
            }

            using(var ms = new MemoryStream())
            {
                map.SaveDataToAnXmlFile(ms);
                var bytes = StreamToByteArray(ms);
                return SaveToType(serverPath, context, bytes, map.ProgramId, map.Version, out typeWasCreated);
            }
        }

        private static IObjectType SaveToType(Path serverPath, IOperationContext context, byte[] bytes, string programId, string version, out bool typeWasCreated)
        {
            var name = GetObjectName(programId, version);
            var obj = GetObjectType(name, context, serverPath, out typeWasCreated);
            SetInitValue(obj, "MAP", bytes);

            return obj;
        }

        private static byte[] StreamToByteArray(Stream stream)
        {
            // Writing the XML leaves the position at the end of the stream, so without this rewind
            // Read would return no bytes.
            stream.Position = 0;
            var bytes = new byte[stream.Length];

            var bytesRead = stream.Read(bytes, 0, bytes.Length);
            // A short read throws instead of returning a partly filled array.
            if(bytesRead != bytes.Length)
                throw new IOException();

            return bytes;
        }

        private static string GetObjectName(string programId, string version)
        {
            // Colons are removed and the ID is lower-cased, then .drf_ and the version are
            // appended after the public prefix. For example, ID AB:CD with version 1 gives the
            // prefix followed by abcd.drf_1. Any run of sixteen zero characters is then replaced
            // by the word standard.
            string s = LonTypeConstants.PublicLonTypesPrefix + programId.Replace(":", string.Empty).ToLower(CultureInfo.InvariantCulture) + ".drf_" + version;
            return s.Replace("0000000000000000", "standard");
        }

        private static IObjectType GetObjectType(string path, IOperationContext context, Path serverPath, out bool typeWasCreated)
        {
            // Looks the type up by full name first. A new type derives from lon.types.DrfFiles and
            // uses the name as both display name and description, plus an icon.
            var objectType = (IObjectType)context.GetObject(DrfHelper.OtmFullNameToPath(path, serverPath));
            typeWasCreated = false;
            if (objectType == null)
            {
                objectType = context.CreatePublicObjectType(serverPath, path, "lon.types.DrfFiles");
                typeWasCreated = true;
                objectType.DisplayName = path;
                objectType.Description = path;
                objectType.IconName = "LONTypes.gif";
            }
            return objectType;
        }

        private static void SetInitValue(IObjectType objectType, string propertyName, byte[] value)
        {
            // If the type has no MAP declaration, the bytes are not written and nothing is
            // reported.
            var property = (IPropertyDeclaration)objectType.GetPropertyDeclaration(propertyName);
            if (property == null) return;

            using (var varWriteStream = property.GetFileWriteStream())
            {
                varWriteStream.Write(value, 0, value.Length);
            }
        }

        /// <summary>
        /// Keys are upper-cased, so IDs that differ only in letter case share one map. The version
        /// from the first call is kept, even if a later CreateMap passes a different one.
        /// </summary>
        private static LonVariableMap GetMap(string programId, string version = "")
        {
            if(programId == null)
            {
                return null;
            }

            if(maps == null)
            {
                maps = new Dictionary<string, LonVariableMap>();
            }

            if(maps.ContainsKey(programId.ToUpperInvariant()))
            {
                return maps[programId.ToUpperInvariant()];
            }

            var map = new LonVariableMap(programId, version);
            maps.Add(programId.ToUpperInvariant(), map);
            return map;
        }
    }
}
