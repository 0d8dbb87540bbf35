/*
 * Declares a log that keeps informational, error and warning messages in separate lists, with a
 * flag per list telling whether it holds entries.
 */
using System.Collections.Generic;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    public interface IDrfImportLog
    {
        IList<string> Info { get; }
        IList<string> Errors { get; }
        IList<string> Warnings { get; }
        bool HasInfo { get; }
        bool HasErrors { get; }
        bool HasWarnings { get; }
        void AddInfo(string message);
        void AddError(string message);
        void AddWarning(string message);
        void Clear();
    }
}
