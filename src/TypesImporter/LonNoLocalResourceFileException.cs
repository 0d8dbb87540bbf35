/*
 * Defines a serializable exception with the usual constructor set. The protected constructor
 * taking SerializationInfo lets the runtime rebuild the exception when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    [Serializable]
    public class LonNoLocalResourceFileException : Exception
    {
        public LonNoLocalResourceFileException()
        { }

        public LonNoLocalResourceFileException(string message)
            : base(message)
        { }

        public LonNoLocalResourceFileException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected LonNoLocalResourceFileException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
