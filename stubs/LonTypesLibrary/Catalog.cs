// Stand-in for the LON types library: the process-wide catalogs of NVTs, CPTs, profiles and
// enumerations, one per program id and scope, each keeping its entries by index.
using System.Collections.Generic;

namespace MELSALIO.WorkStation.Lon.LonTypesLibrary.Types
{
	/// <summary>Fills a catalog the manager has just created.</summary>
	public interface INvtLoader
	{
		void Load(Catalog catalog);
	}

	/// <summary>A loader that adds nothing.</summary>
	public class EmptyNVTLoader : INvtLoader
	{
		public void Load(Catalog catalog)
		{
		}
	}

	public class DrfManager
	{
		private readonly INvtLoader loader;
		private readonly Dictionary<(ProgramId, Scope), Catalog> catalogs = new Dictionary<(ProgramId, Scope), Catalog>();

		private DrfManager(INvtLoader loader)
		{
			this.loader = loader;
		}

		public static DrfManager Instance { get; private set; } = new DrfManager(new EmptyNVTLoader());

		/// <summary>Starts afresh: a new manager without catalogs, using the loader.</summary>
		public static void Initialize(INvtLoader loader)
		{
			Instance = new DrfManager(loader);
		}

		/// <summary>The catalog of that id and scope, created if needed; a new one is filled by the loader when load is true.</summary>
		public Catalog GetCatalog(ProgramId programId, Scope scope, bool load)
		{
			Catalog catalog;
			if (!catalogs.TryGetValue((programId, scope), out catalog))
			{
				catalogs[(programId, scope)] = catalog = new Catalog(programId, scope);
				if (load)
				{
					loader.Load(catalog);
				}
			}

			return catalog;
		}

		public void Clear()
		{
			catalogs.Clear();
		}
	}

	public class Catalog
	{
		private readonly Dictionary<int, Nvt> nvts = new Dictionary<int, Nvt>();
		private readonly Dictionary<int, Cpt> cpts = new Dictionary<int, Cpt>();
		private readonly Dictionary<int, Fpt> fpts = new Dictionary<int, Fpt>();
		private readonly Dictionary<int, EnumerationType> enumerations = new Dictionary<int, EnumerationType>();

		public Catalog(ProgramId programId, Scope scope)
		{
			ProgramId = programId;
			Scope = scope;
		}

		public ProgramId ProgramId { get; private set; }

		public Scope Scope { get; private set; }

		public string Description { get; private set; }

		public string Creator { get; private set; }

		public string Url { get; private set; }

		/// <summary>Package of this catalog's types: "public.lon.types.&lt;pid&gt;".</summary>
		internal string TypesPackage
		{
			get { return LonTypeConstants.PublicLonTypesPrefix + ProgramId.PackageName; }
		}

		public void SetInformation(string description, string creator, string url)
		{
			Description = description;
			Creator = creator;
			Url = url;
		}

		public void AddNvt(Nvt nvt)
		{
			nvts[nvt.Index] = nvt;
		}

		public void AddCpt(Cpt cpt)
		{
			cpts[cpt.Index] = cpt;
		}

		public void AddFpt(Fpt fpt)
		{
			fpts[fpt.Index] = fpt;
		}

		public void AddEnumeration(EnumerationType enumeration)
		{
			enumerations[enumeration.Index] = enumeration;
		}

		public Nvt GetNvt(int index)
		{
			return Find(nvts, index);
		}

		public Cpt GetCpt(int index)
		{
			return Find(cpts, index);
		}

		public EnumerationType GetEnumeration(int index)
		{
			return Find(enumerations, index);
		}

		/// <summary>The enumeration at that index, or a new empty one named by its tag.</summary>
		public EnumerationType GetOrCreateEnumeration(ushort index, string tag, string fileName)
		{
			var enumeration = GetEnumeration(index);
			if (enumeration == null)
			{
				enumeration = new EnumerationType(index, tag, TypesPackage + ".enumerations." + tag);
				AddEnumeration(enumeration);
			}

			return enumeration;
		}

		/// <summary>Removes every entry; the id and scope stay.</summary>
		public void Clear()
		{
			nvts.Clear();
			cpts.Clear();
			fpts.Clear();
			enumerations.Clear();
		}

		private static T Find<T>(Dictionary<int, T> entries, int index) where T : class
		{
			T entry;
			return entries.TryGetValue(index, out entry) ? entry : null;
		}
	}

	/// <summary>An enumeration: its values in file order, value to member name.</summary>
	public class EnumerationType
	{
		public EnumerationType(int index, string name, string typeName)
		{
			Index = index;
			Name = name;
			TypeName = typeName;
			EnumerationDeclarations = new Dictionary<int, string>();
		}

		public int Index { get; private set; }

		public string Name { get; private set; }

		public string TypeName { get; private set; }

		public IDictionary<int, string> EnumerationDeclarations { get; private set; }

		public void AddEnumerationValue(int value, string name)
		{
			EnumerationDeclarations[value] = name;
		}
	}
}
