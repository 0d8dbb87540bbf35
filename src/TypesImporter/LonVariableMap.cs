/*
 * Builds an XML document for one program ID and version that maps variables to renamed fields. A
 * Variables root holds Variable elements, and each holds Field elements pairing a V140Name with a
 * new Name. AddField appends to the most recently added variable, so AddVariable must come first.
 */
using System.IO;
using System.Xml.Linq;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    public class LonVariableMap
    {
        private readonly XDocument doc;
        private readonly XElement variableRoot;
        private XElement lastVariable;

        public string ProgramId { get; private set; }
        public string Version { get; private set; }

        public LonVariableMap(string programId, string version)
        {
            ProgramId = programId;
            Version = version;
            doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            variableRoot = new XElement("Variables");
            doc.Add(variableRoot);
        }

        public void AddVariable(string name)
        {
            lastVariable = new XElement("Variable");
            lastVariable.Add(new XAttribute("Name", name));
            variableRoot.Add(lastVariable);
        }

        public void AddField(string oldName, string newName)
        {
            var field = new XElement("Field");
            field.Add(new XAttribute("V140Name", oldName));
            field.Add(new XAttribute("Name", newName));
            lastVariable.Add(field);
        }

        /// <summary>
        /// Writes the document, including its XML declaration, to the caller's stream; MapFactory
        /// reads the stream back after this call.
        /// </summary>
        public void SaveDataToAnXmlFile(Stream stream)
        {
            doc.Save(stream);
        }
    }
}
