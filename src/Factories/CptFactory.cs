/*
 * Builds a Cpt from the root node of a CPT parser. It resolves the unit, name and description
 * through DrfHelper resources, falling back to other names when a resource is empty. Fields are
 * added only for non-inherited CPTs. A structure root has its subfields added one by one; any
 * other root is added as a single field. A clone of the built object is returned.
 */
using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
using MELSALIO.WorkStation.Lon.DrfWrapper;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Factories
{
    public static class CptFactory
    {
        public static Cpt CptFromLdrf(CPTParser drfCptParser, Catalog catalog, ushort index, ushort scope, ProgramId progId, string defaultValue, string minValue, string maxValue, bool inherited)
        {
            TreeNodeParser drfRootNode = drfCptParser.GetRootNodeParser();
            string dataTypeName = drfRootNode.name;
            string unit = DrfHelper.GetResource(progId, scope, drfRootNode.unitIndex, drfRootNode.unitSel);
            var cpt = new Cpt(catalog, index, dataTypeName, string.Empty, defaultValue, minValue, maxValue, inherited);
            string cptName = DrfHelper.GetResource(progId, scope, drfRootNode.nameIndex, drfRootNode.nameSel);
            string cptDescription = DrfHelper.GetResource(progId, scope, drfRootNode.commentIndex, drfRootNode.commentSel);
            // For example, if the name resource is empty, the name becomes the data type name. If
            // the description is also empty, it becomes that same name.
            if (string.IsNullOrEmpty(cptName))
                cptName = dataTypeName;
            if (string.IsNullOrEmpty(cptDescription))
                cptDescription = cptName;
            cpt.Description = cptDescription;
            // An inherited CPT gets no fields here, only the description and the values passed to
            // the constructor.
            if (!inherited)
            {
                var rootField = FieldFactory.CreateField(catalog, cpt, drfRootNode, cptName, cptDescription, unit, progId, scope, drfRootNode.offset);
                if (rootField.BaseTypeName == "lon.types.Structure")
                {
                    // If the base type name says structure but the field is not a LonStructure, no
                    // fields and no reference NVT are set.
                    var rootFieldAsStructure = rootField as LonStructure;
                    if (rootFieldAsStructure != null)
                    {
                        cpt.SetReferenceNvt(rootFieldAsStructure.ReferenceNvtIndex, rootFieldAsStructure.ReferenceNvtScope); 
                        var fields = rootFieldAsStructure.Fields;
                        foreach (Field field in fields)
                            cpt.AddField(field);
                    }
                }
                else
                {
                    // For a non-structure root, the field's own description replaces the one
                    // resolved above.
                    cpt.Description = rootField.Description;
                    cpt.AddField(rootField);
                }
            }
            return (Cpt)cpt.Clone();
        }
    }
}
