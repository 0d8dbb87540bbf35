// Stand-in for the resource-file reader (DrfWrapper): catalogs, file headers and program ids.
// Reads the plain XML stand-in form of .enu/.typ/.fpt files; a .fmt file takes its header from
// the .enu or .typ with the same base name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace MELSALIO.WorkStation.Lon.DrfWrapper
{
	public enum DrfFileType
	{
		DrfFileTypeLanguage = 1,
		DrfFileTypeType = 2,
		DrfFileTypeFunctionalProfile = 3,
		DrfFileTypeFormat = 4
	}

	/// <summary>Attribute readers: an absent number is 0, an absent flag false, absent bytes null.</summary>
	internal static class Xml
	{
		internal static string Str(XElement e, string name) => (string)e?.Attribute(name);

		internal static long Num(XElement e, string name)
		{
			string s = Str(e, name);
			return s == null ? 0 : long.Parse(s, CultureInfo.InvariantCulture);
		}

		internal static double Real(XElement e, string name)
		{
			string s = Str(e, name);
			return s == null ? 0 : double.Parse(s, CultureInfo.InvariantCulture);
		}

		internal static bool Flag(XElement e, string name)
		{
			string s = Str(e, name);
			return s != null && XmlConvert.ToBoolean(s);
		}

		internal static byte[] Hex(XElement e, string name)
		{
			string s = Str(e, name);
			return s == null ? null : Convert.FromHexString(s);
		}

		/// <summary>The index-th (from 1) child of that name, or null.</summary>
		internal static XElement Nth(XElement parent, string name, int index) =>
			parent == null || index < 1 ? null : parent.Elements(name).ElementAtOrDefault(index - 1);

		internal static ushort Count(XElement parent, string name) =>
			(ushort)(parent == null ? 0 : parent.Elements(name).Count());
	}

	/// <summary>Reads a folder's .cat file and sorts the files it names into kinds by extension.</summary>
	public class CatalogParser : IDisposable
	{
		private readonly Dictionary<DrfFileType, List<string>> files = new Dictionary<DrfFileType, List<string>>();

		public CatalogParser(string catalogPath)
		{
			string cat = Directory.GetFiles(catalogPath).OrderBy(f => f, StringComparer.Ordinal)
				.FirstOrDefault(f => Path.GetExtension(f).Equals(".cat", StringComparison.OrdinalIgnoreCase));
			if (cat == null)
			{
				throw new FileNotFoundException("No catalog (.cat) file in " + catalogPath);
			}

			foreach (DrfFileType kind in Enum.GetValues<DrfFileType>())
			{
				files[kind] = new List<string>();
			}

			foreach (string line in File.ReadAllLines(cat).Select(l => l.Trim()))
			{
				DrfFileType? kind = KindOf(line);
				if (line.Length > 0 && !line.StartsWith('#') && kind != null)
				{
					files[kind.Value].Add(Path.GetFullPath(Path.Combine(catalogPath, line)));
				}
			}
		}

		public ushort numLangFiles => (ushort)files[DrfFileType.DrfFileTypeLanguage].Count;
		public ushort numTypeFiles => (ushort)files[DrfFileType.DrfFileTypeType].Count;
		public ushort numFPTFiles => (ushort)files[DrfFileType.DrfFileTypeFunctionalProfile].Count;
		public ushort numFormatFiles => (ushort)files[DrfFileType.DrfFileTypeFormat].Count;

		/// <summary>The fileNumber-th (from 1) file of that kind.</summary>
		public DrfFileParser GetFile(DrfFileType fileType, ushort fileNumber) =>
			DrfFileParser.Open(files[fileType][fileNumber - 1], fileType);

		public void Dispose()
		{
		}

		private static DrfFileType? KindOf(string file)
		{
			switch (Path.GetExtension(file).ToLowerInvariant())
			{
				case ".enu": return DrfFileType.DrfFileTypeLanguage;
				case ".typ": return DrfFileType.DrfFileTypeType;
				case ".fpt": return DrfFileType.DrfFileTypeFunctionalProfile;
				case ".fmt": return DrfFileType.DrfFileTypeFormat;
				default: return null;
			}
		}
	}

	/// <summary>A resource file with its header (the root element's attributes).</summary>
	public class DrfFileParser : IDisposable
	{
		protected readonly XElement root;

		internal DrfFileParser(string fileName, DrfFileType fileType)
		{
			sFileName = fileName;
			if (fileType != DrfFileType.DrfFileTypeFormat)
			{
				root = XDocument.Load(fileName).Root;
				return;
			}

			// A format file has no header: take the one of the .enu or .typ with the same base name.
			string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
			string baseName = Path.GetFileNameWithoutExtension(fileName);
			string sibling = Directory.GetFiles(dir, "*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault(f =>
				Path.GetFileNameWithoutExtension(f) == baseName &&
				(Path.GetExtension(f).Equals(".enu", StringComparison.OrdinalIgnoreCase) ||
				 Path.GetExtension(f).Equals(".typ", StringComparison.OrdinalIgnoreCase)));
			if (sibling != null)
			{
				root = XDocument.Load(sibling).Root;
			}
		}

		internal static DrfFileParser Open(string fileName, DrfFileType fileType)
		{
			switch (fileType)
			{
				case DrfFileType.DrfFileTypeLanguage: return new LanguageFileParser(fileName);
				case DrfFileType.DrfFileTypeType: return new TypeFileParser(fileName);
				case DrfFileType.DrfFileTypeFunctionalProfile: return new FunctionalProfileFileParser(fileName);
				default: return new DrfFileParser(fileName, fileType);
			}
		}

		/// <summary>Full path of the file.</summary>
		public string sFileName { get; set; }

		internal bool hasProgramId => Xml.Str(root, "progId") != null;

		/// <summary>The 8 program id bytes, all zero when the header has none.</summary>
		public byte[] pProgID
		{
			get
			{
				string id = Xml.Str(root, "progId");
				return id == null ? new byte[8] : id.Split(':').Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
			}
		}

		public byte ubMatchScope => (byte)Xml.Num(root, "scope");
		public ushort usMajor => (ushort)Xml.Num(root, "major");
		public byte ubMinor => (byte)Xml.Num(root, "minor");
		public string psDescription => Xml.Str(root, "description");
		public string psCreator => Xml.Str(root, "creator");
		public string psUrl => Xml.Str(root, "url");

		public void Dispose()
		{
		}
	}

	/// <summary>A .enu file: &lt;string index="n"&gt; entries (index defaults to the previous one + 1).</summary>
	public class LanguageFileParser : DrfFileParser
	{
		private readonly Dictionary<uint, string> strings = new Dictionary<uint, string>();

		internal LanguageFileParser(string fileName) : base(fileName, DrfFileType.DrfFileTypeLanguage)
		{
			uint index = 0;
			foreach (XElement s in root.Elements("string"))
			{
				index = Xml.Str(s, "index") == null ? index + 1 : (uint)Xml.Num(s, "index");
				strings[index] = s.Value;
				ulResources = Math.Max(ulResources, index);
			}
		}

		public uint ulLocale => (uint)Xml.Num(root, "locale");

		/// <summary>Highest string index.</summary>
		public uint ulResources { get; private set; }

		/// <summary>The string with that index, empty when there is none.</summary>
		public string GetResourceString(uint index) => strings.TryGetValue(index, out string s) ? s : string.Empty;
	}

	/// <summary>A .typ file: &lt;enum&gt;, &lt;nvt&gt; and &lt;cpt&gt; entries, each kind numbered from 1.</summary>
	public class TypeFileParser : DrfFileParser
	{
		internal TypeFileParser(string fileName) : base(fileName, DrfFileType.DrfFileTypeType)
		{
		}

		public ushort numEnumSets => Xml.Count(root, "enum");
		public ushort numNVTs => Xml.Count(root, "nvt");
		public ushort numCPTs => Xml.Count(root, "cpt");

		public EnumerationParser GetEnumeration(ushort index) => new EnumerationParser(Xml.Nth(root, "enum", index));
		public NVTParser GetNVT(ushort index) => new NVTParser(Xml.Nth(root, "nvt", index));
		public CPTParser GetCPT(ushort index) => new CPTParser(Xml.Nth(root, "cpt", index));
	}

	/// <summary>A .fpt file: &lt;fpt&gt; entries numbered from 1.</summary>
	public class FunctionalProfileFileParser : DrfFileParser
	{
		internal FunctionalProfileFileParser(string fileName) : base(fileName, DrfFileType.DrfFileTypeFunctionalProfile)
		{
		}

		public ushort numFPTs => Xml.Count(root, "fpt");

		public FPTParser GetFPT(ushort index) => new FPTParser(Xml.Nth(root, "fpt", index));
	}

	/// <summary>Reads one file's program id (colon form, null when none) and data version.</summary>
	public class ProgramIdParser
	{
		public int majorDataVer { get; private set; }
		public int minorDataVer { get; private set; }

		public string GetProgramId(string drfFile, DrfFileType fileType)
		{
			using (var file = new DrfFileParser(drfFile, fileType))
			{
				majorDataVer = file.usMajor;
				minorDataVer = file.ubMinor;
				return file.hasProgramId ? string.Join(":", file.pProgID.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) : null;
			}
		}
	}
}
