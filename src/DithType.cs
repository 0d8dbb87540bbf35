/*
 * Enumerates item kinds with fixed numeric values, zero being the undefined kind.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    public enum DithType
    {
        DithUndefined = 0x0,
        DithNvt = 0x1,
        DithCpt = 0x2,
        DithEnum = 0x3,
        DithFpt = 0x4,
        DithRecource = 0x5
    }
}
