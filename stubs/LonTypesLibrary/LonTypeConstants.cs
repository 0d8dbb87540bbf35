// Stand-in for the LON types library: the names of the built-in LON types on the object server.
namespace MELSALIO.WorkStation.Lon.LonTypesLibrary
{
	public static class LonTypeConstants
	{
		public const string PublicLonTypesPrefix = "public.lon.types.";
		public const string LonTypesPrefix = "lon.types.";
		public const string LonTypesPath = "lon.types";
		public const string LonTypesNvt = "lon.types.NVT";
		public const string LonTypesCpt = "lon.types.CPT";
		public const string LonTypesUnion = "lon.types.Union";
		public const string LonTypesEnumeration = "lon.types.Enumeration";
		public const string LonTypesFunctionalBlock = "lon.types.FunctionalBlock";
		public const string LonTypesNVTReference = "lon.types.NVTReference";
		public const string LonTypesCPTReference = "lon.types.CPTReference";
	}
}
