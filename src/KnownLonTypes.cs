using System.Collections.Generic;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
	using MELSALIO.WorkStation.Otm.OperationContext;
	using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;

	/// <summary>
	/// The type names that are already defined, so the importer can tell them from new ones.
	/// </summary>
	public class KnownLonTypes : IKnownLonTypes
	{
		readonly IDictionary<string, string> knownTypes = new Dictionary<string, string>();

		public KnownLonTypes(IReadOperationContext context, Path serverPath, bool overrideBuiltInTypes)
		{
			// When built-in types are to be overridden, the list starts empty and every type
			// counts as unknown.
			if(overrideBuiltInTypes)
			{
				return;
			}
			
			var template = context.GetTemplate(serverPath);
			
			foreach (var knownType in template.AllObjectNames)
			{
				AddType(knownType);
			}
		}
		
		/// <summary>
		/// Adds the type to the dictionary of known types if it does not already exist
		/// as a known type.
		/// </summary>
		/// <param name="typeName">type name to add as a known type</param>
		public void AddType(string typeName)
		{
			if (!knownTypes.ContainsKey(typeName))
			{
				knownTypes.Add(typeName, typeName);
			}
		}

		public bool IsTypeKnown(string typeName)
		{
			return knownTypes.ContainsKey(typeName);
		}
	}
}
