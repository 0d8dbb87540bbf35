/*
 * Exception type for catalog import failures, with the standard message, inner-exception and
 * serialization constructors so it can be thrown, wrapped, and rebuilt from serialized data.
 */
using System;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    [Serializable]
    public class DrfImportException : Exception
    {
        public DrfImportException()
        {
        }

        public DrfImportException(string message) : base(message)
        {
        }

        public DrfImportException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected DrfImportException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
