/*
 * Builds an Nvt from a DRF type parser's root node. It resolves the unit, header name and
 * description, using the node name and then the header name as fallbacks. It then creates the
 * outer field through FieldFactory. For a structure, the structure's inner fields are added to the
 * Nvt; otherwise the single outer field is added. The result is the Nvt's Clone.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Factories
{
	using LonTypesLibrary;
	using LonTypesLibrary.Types;
	using DrfWrapper;
	using TypesImporter;

	public static class NvtFactory
    {
        public static Nvt NvtFromLdrf(NVTParser drfNvtParser, Catalog catalog,
            ushort index, ushort scope, ProgramId progId)
        {
			var drfRootNodeParser = drfNvtParser.GetRootNodeParser();

            var unit = DrfHelper.GetResource(progId, scope,
                drfRootNodeParser.unitIndex, (ushort)drfRootNodeParser.unitSel);

			// The Nvt must exist before CreateField because it is passed into it; its description
			// starts empty.
			var nvt = new Nvt (catalog, index, drfRootNodeParser.name, string.Empty);

            var headerName = DrfHelper.GetResource (progId, scope,
                drfRootNodeParser.nameIndex, (ushort)drfRootNodeParser.nameSel);
            var description = DrfHelper.GetResource (progId, scope,
                drfRootNodeParser.commentIndex, (ushort)drfRootNodeParser.commentSel);

            if (string.IsNullOrEmpty(headerName))
                headerName = drfRootNodeParser.name;
            if (string.IsNullOrEmpty(description))
                description = headerName;

	        var outerField = FieldFactory.CreateField (catalog, nvt, drfRootNodeParser, headerName, 
				description, unit, progId, scope, (int)drfRootNodeParser.offset);

	        // If the base type is "lon.types.Structure" but the field is not a Container, no field
	        // is added at all.
	        if (outerField.BaseTypeName == "lon.types.Structure")
	        {
		        var outerContainer = outerField as Container;
		        if (outerContainer != null) // outerField is a structure
		        {
			        foreach (var field in outerContainer.Fields)
			        {
				        nvt.AddField (field);
			        }
		        }
	        }
	        else
	        {
		        // For a single field, the Nvt takes the field's description in place of the empty
		        // one it was created with.
		        nvt.Description = outerField.Description;
		        nvt.AddField (outerField);
	        }

	        return (Nvt) nvt.Clone ();
        }
    }
}
