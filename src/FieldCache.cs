/*
 * Keeps one static map from field type names to property type names, shared by every caller until
 * Clear. The first entry stored for a key wins.
 */
using System.Collections.Generic;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld
{
	public abstract class FieldCache
	{
		private static Dictionary<string, string> propertyTypes = new Dictionary<string, string>();

		public static void AddPropertyType(string fieldTypeName, string propertyTypeName)
		{
			// With ("T", "P~"), the entry is stored under "T~", so GetPropertyType("T") will not
			// find it.
			if (propertyTypeName.Contains("~"))
			{
				fieldTypeName += "~";
			}

			if (!propertyTypes.ContainsKey(fieldTypeName))
			{
				propertyTypes.Add(fieldTypeName, propertyTypeName);
			}
		}

		public static string GetPropertyType(string fieldTypeName)
		{
			if (propertyTypes.ContainsKey(fieldTypeName))
			{
				return propertyTypes[fieldTypeName];
			}
			return null;
		}

		public static void Clear()
		{
			propertyTypes.Clear();
		}
	}
}
