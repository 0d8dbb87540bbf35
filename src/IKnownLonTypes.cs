/*
 * Declares a set of type names that can be added to and checked for membership.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    public interface IKnownLonTypes
    {
        void AddType(string type);
        bool IsTypeKnown(string type);
    }
}
