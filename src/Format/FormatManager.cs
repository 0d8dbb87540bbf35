/*
 * Static registry holding one DrfFormat per program id, shared until Clear. Keys are stored in
 * upper-invariant form, so "abc" and "ABC" name the same entry. The first format added for an id
 * stays, and later ones are ignored. IsNumeric and ContainsNumeric return false when no format is
 * registered for the id.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Format
{
	using System.Collections.Generic;

	public static class FormatManager
	{
		private static readonly Dictionary<string, DrfFormat> DrfKitFormats = new Dictionary<string, DrfFormat>();

		public static void AddFormats(string programId, DrfFormat drfFormat)
		{
			if (DrfKitFormats.ContainsKey(programId.ToUpperInvariant()))
			{
				return;
			}

			DrfKitFormats.Add(programId.ToUpperInvariant(), drfFormat);
		}
		
		public static DrfFormat GetFormats(string programId)
		{
			if (!DrfKitFormats.ContainsKey(programId.ToUpperInvariant()))
			{
				return null;
			}

			return DrfKitFormats[programId.ToUpperInvariant()];
		}
		
		public static bool IsNumeric(string programId, string variableName, string fieldName)
		{
			var drfFormats = GetFormats(programId);

			return drfFormats != null && drfFormats.IsNumeric(variableName, fieldName);
		}

		public static bool ContainsNumeric(string programId, string variableName)
		{
			var drfFormats = GetFormats(programId);

			return drfFormats != null && drfFormats.ContainsNumeric(variableName);
		}
		
		public static void Clear()
		{
			DrfKitFormats.Clear();
		}
	}
}
