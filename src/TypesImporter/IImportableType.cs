/*
 * Declares one type that can be written into the object type model. Import creates or updates its
 * object type under serverPath, using the known-types set to decide which, and reports the type
 * and a message through out parameters. The SetProperty overloads and SetVariable add declarations
 * to an object type under a type name, tab and group. SetBasicProperties copies a Primitive's
 * basic data onto the type.
 */
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public interface IImportableType
    {
        string FullOtmName { get; }
        string Name { get; }

        /// <summary>
        /// The bool result reports success, and importedType and message carry the outcome;
        /// implementations may leave message null.
        /// </summary>
        bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath);

        bool IsRemoved();
        int Index { get; }

        IPropertyDeclaration SetProperty(IObjectType it, string propertyName, double value, string typeName, string propertyTabName, string propertyGroupName);
        IPropertyDeclaration SetProperty(IObjectType it, string propertyName, int value, string typeName, string propertyTabName, string propertyGroupName);
        IPropertyDeclaration SetProperty(IObjectType it, string propertyName, uint value, string typeName, string propertyTabName, string propertyGroupName);
        IPropertyDeclaration SetProperty(IObjectType it, string propertyName, string value, string typeName, string propertyTabName, string propertyGroupName);
        IPropertyDeclaration SetVariable(IObjectType it, string propertyName, string value, string typeName, string propertyTabName, string propertyGroupName);

        void SetBasicProperties( IObjectType objectType, Primitive field );
    }
}
