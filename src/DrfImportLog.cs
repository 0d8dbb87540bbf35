/*
 * Collects an import's messages into separate info, error and warning lists, keeping duplicates
 * and the order of the calls; the Has flags only report whether a list is non-empty, and Clear
 * empties all three at once.
 */
using System.Collections.Generic;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
    /// <summary>
    /// Keeps the messages of an import in three lists, in the order they were added.
    /// </summary>
    public class DrfImportLog : IDrfImportLog
    {
        private readonly List<string> info = new List<string>();
        private readonly List<string> errors = new List<string>();
        private readonly List<string> warnings = new List<string>();

        /// <summary>
        /// These return the lists themselves, so items added or removed through them change the log
        /// and its Has flags.
        /// </summary>
        public IList<string> Info { get { return info; } }
        public IList<string> Errors { get { return errors; } }
        public IList<string> Warnings { get { return warnings; } }
        public bool HasInfo { get { return info.Count > 0; } }
        public bool HasErrors { get { return errors.Count > 0; } }
        public bool HasWarnings { get { return warnings.Count > 0; } }

        public void AddInfo(string message)
        {
            info.Add(message);
        }

        public void AddError(string message)
        {
            errors.Add(message);
        }

        public void AddWarning(string message)
        {
            warnings.Add(message);
        }

        public void Clear()
        {
            info.Clear();
            errors.Clear();
            warnings.Clear();
        }
    }
}
