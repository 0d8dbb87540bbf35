// Stand-in for the LON types library: hex text of raw values (CPT defaults and limits, float bits).
using System;
using System.Linq;

namespace MELSALIO.WorkStation.Lon.LonTypesLibrary.Types
{
	public static class HexStringConverter
	{
		/// <summary>False: bytes are written in the order given (big-endian); true: in reverse order.</summary>
		public static bool IsLittleEndian { get; set; }

		public static string ToHexString(string prefix, byte[] bytes)
		{
			var ordered = IsLittleEndian ? bytes.Reverse() : bytes;
			return prefix + string.Concat(ordered.Select(b => b.ToString("X2")));
		}

		/// <summary>The prefix and the 8 hex digits of the float's IEEE bits, e.g. "0x42C80000" for 100.</summary>
		public static string To32BitsHexString(string prefix, float value)
		{
			var bits = BitConverter.SingleToUInt32Bits(value);
			return ToHexString(prefix, new[] { (byte)(bits >> 24), (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits });
		}
	}
}
