// Stand-in for the LON types library: program ids, their scopes, and the resource strings kept per
// locale under (program number, index).
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELSALIO.WorkStation.Lon.LonTypesLibrary.Types
{
	/// <summary>How many leading bytes of a program id a resource file matches (3, 5, 7); Worldwide is the all-zero standard id.</summary>
	public enum Scope
	{
		Worldwide = 0,
		Mnp = 3,
		Net = 4,
		Sns = 5
	}

	/// <summary>An 8-byte program id with value equality; its text form (ToString) is "80:00:0C:41:0A:04:04:1A".</summary>
	public class ProgramId
	{
		private readonly byte[] bytes = new byte[8];

		public ProgramId(byte[] bytes)
		{
			Array.Copy(bytes, this.bytes, Math.Min(8, bytes.Length));
		}

		public ProgramId(string programId)
		{
			var hex = programId.Replace(":", string.Empty);
			for (var i = 0; i < 8; i++)
			{
				bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			}
		}

		/// <summary>The colon form, or "Standard" (the standard package's name) for the all-zero id.</summary>
		public string Name
		{
			get { return Number == 0 ? "Standard" : ToString(); }
		}

		public string Id
		{
			get { return Name; }
		}

		public ulong Number
		{
			get { return bytes.Aggregate(0UL, (n, b) => (n << 8) | b); }
		}

		/// <summary>The id's package under public.lon.types: 16 lower-case hex digits, or "standard" when all zero.</summary>
		internal string PackageName
		{
			get { return Name.Replace(":", string.Empty).ToLowerInvariant(); }
		}

		public override string ToString()
		{
			return string.Join(":", bytes.Select(b => b.ToString("X2")));
		}

		public override bool Equals(object obj)
		{
			var other = obj as ProgramId;
			return !ReferenceEquals(other, null) && other.Number == Number;
		}

		public override int GetHashCode()
		{
			return Number.GetHashCode();
		}

		public static bool operator ==(ProgramId a, ProgramId b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(ProgramId a, ProgramId b)
		{
			return !(a == b);
		}
	}

	/// <summary>Key of a resource string: the program id's number and the 1-based resource index.</summary>
	public sealed record MapKey(ulong ProgramNumber, uint ResourceIndex);

	public static class Language
	{
		/// <summary>US English, the locale of the language files.</summary>
		public static int StandardLocale()
		{
			return 1033;
		}
	}

	/// <summary>Process-wide resource strings per locale.</summary>
	public static class ResourceManager
	{
		private static readonly Dictionary<int, Dictionary<MapKey, string>> Locales = new Dictionary<int, Dictionary<MapKey, string>>();

		public static void AddResource(int locale, MapKey key, string value)
		{
			Dictionary<MapKey, string> strings;
			if (!Locales.TryGetValue(locale, out strings))
			{
				Locales[locale] = strings = new Dictionary<MapKey, string>();
			}

			strings[key] = value ?? string.Empty;
		}

		/// <summary>The string stored for the key in that locale, or "" when there is none.</summary>
		public static string GetResource(int locale, MapKey key)
		{
			Dictionary<MapKey, string> strings;
			string value;
			return Locales.TryGetValue(locale, out strings) && strings.TryGetValue(key, out value) ? value : string.Empty;
		}

		public static void Clear()
		{
			Locales.Clear();
		}
	}
}
