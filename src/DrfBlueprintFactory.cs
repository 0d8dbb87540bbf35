namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
   using DrfWrapper = global::MELSALIO.WorkStation.Lon.DrfWrapper;
   using Commn = global::MELSALIO.WorkStation.Lon.Common;
   using Path = global::MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path;
   using Otm;
   using Otm.OperationContext;
   using Otm.OperationContext.Options;
   using System;
   using Otm.OperationContext.Entities;
   using Otm.Template;
   using LonTypesLibrary;
   using IntegrationObjects.Simple.Communication;
   using System.IO;

   /// <summary>
   /// Represents drf blue print factory tasks
   /// </summary>
   public class DrfBlueprintFactory
   {
      /// <summary>
      /// Creates drf ObjectType
      /// </summary>
      /// <param name="fileType">Type of drf file</param>
      /// <param name="filePath">Path to drf file</param>
      /// <param name="programId">Program Id fro path</param>
      /// <param name="drfVersion">Drf version</param>
      /// <param name="context">Operation context</param>
      /// <param name="serverPath">Operation content server path</param>
      public void CreateDrfBlueprint(DrfWrapper.DrfFileType fileType, string filePath, string programId, string drfVersion, IOperationContext context, Path serverPath)
      {
         // The whole file is read before the path is built, so a missing or unreadable file throws
         // before any type is looked up or created.
         byte[] drfFile = FileToByteArray(filePath);
         //lon_types.public__0000000000000000.drf_2.13
         string publicPath = LonTypeConstants.PublicLonTypesPrefix + programId.Replace(":", string.Empty).ToLower(System.Globalization.CultureInfo.InvariantCulture)
            + ".drf_" + drfVersion;

         // drf_x.y file content doesn't depend on ProgramId!
         publicPath = publicPath.Replace("0000000000000000", "standard");
         // Reusing an existing type means every file kind for the same program and version lands
         // on one shared type, each in its own property; the type is created only on the first
         // import.
         IObjectType drfObjecType = GetObjectType(publicPath, context, serverPath);

         // The file kind selects the target property; importing the same kind again writes over
         // the earlier content of that property.
         switch (fileType)
         {
            case DrfWrapper.DrfFileType.DrfFileTypeLanguage:
               SetInitValue((IObjectType)drfObjecType, "ENU", drfFile);
               break;
            case DrfWrapper.DrfFileType.DrfFileTypeType:
               SetInitValue((IObjectType)drfObjecType, "TYP", drfFile);
               break;
            case DrfWrapper.DrfFileType.DrfFileTypeFunctionalProfile:
               SetInitValue((IObjectType)drfObjecType, "FPT", drfFile);
               break;
            case DrfWrapper.DrfFileType.DrfFileTypeFormat:
               SetInitValue((IObjectType)drfObjecType, "FMT", drfFile);
               break;
            // Unrecognised kinds write nothing, though the type may already have been created
            // above.
            default:
               break;
         }
      }

      /// <summary>
      /// Converts file to array of bytes
      /// </summary>
      /// <param name="fileName">Name of the file</param>
      /// <returns>File as array of bytes</returns>
      private static byte[] FileToByteArray(string fileName)
      {
         FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
         BinaryReader br = new BinaryReader(fs);
         FileInfo fi = new FileInfo(fileName);
         // The length is taken from the file system, so the returned array holds the file's full
         // content as of this read.
         Byte[] bytes = br.ReadBytes((Int32)fi.Length);
         fs.Close();
         fs.Dispose();
         br.Close();
         return bytes;
      }

      /// <summary>
      /// Gets or creates drf object type
      /// </summary>
      /// <param name="path">Path to object type</param>
      /// <param name="context">Operation context</param>
      /// <param name="serverPath">Operation content server path</param>
      /// <returns>Object type</returns>
      private static IObjectType GetObjectType(string path, IOperationContext context, Path serverPath)
      {
         // The dotted full name is converted to a server path before lookup, while creation below
         // takes the dotted name directly.
         IObjectType objectType = (IObjectType)context.GetObject(TypesImporter.DrfHelper.OtmFullNameToPath(path, serverPath), GetObjectOptions.None);
         if (objectType == null)
         {
            objectType = (IObjectType)context.CreatePublicObjectType(
                serverPath,
                path,
                "lon.types.DrfFiles");

            // Display name and description are set only on creation, so an existing type keeps
            // whatever it already has.
            objectType.DisplayName = path;
            objectType.Description = path;
            objectType.IconName = "LONTypes.gif";
         }
         return objectType;
      }

      /// <summary>
      /// Sets value to object type property
      /// </summary>
      /// <param name="objectType">Object type</param>
      /// <param name="propertyName">Propery name</param>
      /// <param name="value">Value</param>
      private static void SetInitValue(IObjectType objectType, string propertyName, byte[] value)
      {
         IPropertyDeclaration prop = (IPropertyDeclaration)objectType.GetPropertyDeclaration(propertyName);
         // A type lacking the property is skipped silently rather than failing the import.
         if (prop != null)
         {
            SystemPtFileStream targetStream = (SystemPtFileStream)prop.GetFileWriteStream();
            if (targetStream != null)
            {
               targetStream.Write(value, 0, value.Length);
            }

            // The stream is closed even when nothing was written, as long as one was returned.
            if (targetStream != null)
            {
               targetStream.Close();
               targetStream.Dispose();
            }
         }
      }
   }
}
