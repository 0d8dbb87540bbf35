/*
 * Translates DRF field types into the LON type library's DataType values, mostly into the member
 * with the same name. Two cases differ: Byte becomes Int8 when signed and Byte otherwise, and both
 * Timer and ElapsedTimer become Timer. Any value not handled, like Unsupported itself, gives
 * Unsupported.
 */
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public static class NetworkTypeAdapter
    {
        /// <summary>
        /// This overload treats bytes as signed, so Byte becomes Int8; a caller that wants an
        /// unsigned byte must use the other overload and pass false.
        /// </summary>
        public static DataType ToNspType(DrfFieldType type)
        {
            return ToNspType(type, true);
        }

        public static DataType ToNspType(DrfFieldType type, bool isSigned)
        {
            switch ( type )
            {
                case DrfFieldType.Unsupported:
                    return LonTypesLibrary.Types.DataType.Unsupported;
                case DrfFieldType.Array:
                    return LonTypesLibrary.Types.DataType.Array;
                case DrfFieldType.Bitfield:
                    return LonTypesLibrary.Types.DataType.Bitfield;
                case DrfFieldType.Fixed:
                    return LonTypesLibrary.Types.DataType.Fixed;
                case DrfFieldType.Float:
                    return LonTypesLibrary.Types.DataType.Float;
                case DrfFieldType.Struct:
                    return LonTypesLibrary.Types.DataType.Struct;
                case DrfFieldType.Union:
                    return LonTypesLibrary.Types.DataType.Union;
                case DrfFieldType.Bit:
                    return LonTypesLibrary.Types.DataType.Bit;
                case DrfFieldType.Bool:
                    return LonTypesLibrary.Types.DataType.Bool;
                case DrfFieldType.Byte:
                    // This is the only case that reads isSigned; every other field type ignores
                    // it.
                    return isSigned ? LonTypesLibrary.Types.DataType.Int8 : LonTypesLibrary.Types.DataType.Byte;
                case DrfFieldType.Double:
                    return LonTypesLibrary.Types.DataType.Double;
                case DrfFieldType.Int:
                    return LonTypesLibrary.Types.DataType.Int;
                case DrfFieldType.Long:
                    return LonTypesLibrary.Types.DataType.Long;
                case DrfFieldType.Short:
                    return LonTypesLibrary.Types.DataType.Short;
                case DrfFieldType.String:
                    return LonTypesLibrary.Types.DataType.String;
                case DrfFieldType.Time:
                    return LonTypesLibrary.Types.DataType.Time;
                case DrfFieldType.Timer:
                    return LonTypesLibrary.Types.DataType.Timer;
                // ElapsedTimer has no DataType of its own here and shares Timer, so the difference
                // between the two is lost after conversion.
                case DrfFieldType.ElapsedTimer:
                    return LonTypesLibrary.Types.DataType.Timer;
                case DrfFieldType.Variant:
                    return LonTypesLibrary.Types.DataType.Variant;
                // Values without a case fall through to here, so a DrfFieldType member not listed
                // becomes Unsupported rather than throwing.
                default:
                    return LonTypesLibrary.Types.DataType.Unsupported;
            }
        }
    }
}
