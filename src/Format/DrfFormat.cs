/*
 * Reads a text file of format definitions into a dictionary and answers whether a named variable's
 * format has numeric arguments. Each definition is keyed by the text before the line's first colon
 * and stores the text inside its TEXT( block. The queries wrap that stored text in a PrintfFormat.
 * Parse must succeed before either query, because Formats is created only there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Format
{
    public class DrfFormat
    {
        public ProgramId ProgramId { get; private set; }
        public string FilePath { get; private set; }
        /// <summary>
        /// Stays null until Parse finds the file. Keys are case-sensitive, and the first definition
        /// for a key is kept.
        /// </summary>
        public IDictionary<string, string> Formats { get; private set; }

        public DrfFormat(ProgramId programId, string filePath)
        {
            ProgramId = programId;
            FilePath = filePath;
        }

        /// <summary>
        /// An unknown variable gives false rather than an exception.
        /// </summary>
        public bool IsNumeric(string variableName, string argumentName)
        {
            if (Formats.ContainsKey(variableName) == false)
                return false;

            var formatter = new PrintfFormat(Formats[variableName]);
            return formatter.IsNumeric(argumentName);
        }

        public bool ContainsNumeric(string variableName)
        {
            if (Formats.ContainsKey(variableName) == false)
                return false;

            var formatter = new PrintfFormat(Formats[variableName]);
            return formatter.ContainsNumeric();
        }

        /// <summary>
        /// Returns false only when the file is missing. An IOException partway through keeps the
        /// lines already read and still returns true.
        /// </summary>
        public bool Parse()
        {
            if (File.Exists(FilePath) == false)
                return false;

            // Each call replaces the dictionary, so entries from an earlier parse are dropped.
            Formats = new Dictionary<string, string>();

            StreamReader reader = null;
            try
            {
                reader = new StreamReader(FilePath);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    ParseLine(line);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return true;
        }

        private void ParseLine(string line)
        {
            if (string.IsNullOrEmpty(line) || line.StartsWith("!") || line.ToUpperInvariant().StartsWith("SET"))
                return;

            string format;
            string cghLine;
            try
            {
                int dividerIndex = line.IndexOf(':');
                // With no colon, IndexOf gives -1 and Substring throws, so the catch below skips
                // the line.
                format = line.Substring(0, dividerIndex);
                const string descriptionBlock = "TEXT(";
                int descrPos = line.ToUpper(CultureInfo.InvariantCulture).IndexOf(descriptionBlock, StringComparison.InvariantCulture);
                // A line without a "TEXT(" block defines no format and is skipped.
                if (descrPos < 0)
                {
                    return;
                }

                // Takes the text after "TEXT(" and drops the last two characters, assumed to close
                // the block.
                cghLine = line.Substring(descrPos + descriptionBlock.Length, line.Length - (descrPos + descriptionBlock.Length) - 2);
            }
            catch (ArgumentOutOfRangeException)
            {
                // This also catches a block too short to trim. For "A:TEXT(x", the length is 8 - 7
                // - 2 = -1.
                return;
            }

            if (Formats.ContainsKey(format))
            {
                return;
            }

            Formats.Add(format, cghLine);
        }
    }
}
