// Stand-in for the LON types library: network variable types, configuration property types and
// functional profiles with their references.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELSALIO.WorkStation.Lon.LonTypesLibrary.Types
{
	/// <summary>A network variable type: its fields live in a structure container.</summary>
	public class Nvt : ICloneable
	{
		private Container container;
		private string typeName;

		public Nvt(Catalog catalog, ushort index, string name, string description)
		{
			Catalog = catalog;
			Index = index;
			Name = name;
			Description = description;
			container = new LonStructure(name, description, string.Empty);
		}

		public Catalog Catalog { get; private set; }

		public int Index { get; private set; }

		public string Name { get; private set; }

		public string Description { get; set; }

		/// <summary>"public.lon.types.&lt;pid&gt;.nvt.&lt;Name&gt;" (".cpt." for a CPT).</summary>
		public string Path
		{
			get { return Catalog.TypesPackage + "." + Kind + "." + Name; }
		}

		internal virtual string Kind
		{
			get { return "nvt"; }
		}

		/// <summary>The object type's full name: Path + "." + Name unless set.</summary>
		public string TypeName
		{
			get { return typeName ?? Path + "." + Name; }
			set { typeName = value; }
		}

		public bool IsRemoved
		{
			get { return Name.EndsWith("~", StringComparison.Ordinal); }
		}

		public Container Container
		{
			get { return container; }
		}

		public IList<IField> Fields
		{
			get { return container.Fields; }
		}

		public void AddField(IField field)
		{
			container.AddField(field);
		}

		/// <summary>A copy with its own copies of the fields, which belong to the copy.</summary>
		public object Clone()
		{
			var copy = (Nvt)MemberwiseClone();
			copy.container = (Container)container.Clone();
			copy.container.MoveTo(this, copy);
			return copy;
		}
	}

	public class Cpt : Nvt
	{
		public Cpt(Catalog catalog, ushort index, string name, string description, string defaultValue, string minValue, string maxValue, bool inherited)
			: base(catalog, index, name, description)
		{
			DefaultValue = defaultValue;
			MinValue = minValue;
			MaxValue = maxValue;
			IsInherited = inherited;
		}

		internal override string Kind
		{
			get { return "cpt"; }
		}

		public string DefaultValue { get; private set; }

		public string MinValue { get; private set; }

		public string MaxValue { get; private set; }

		public bool IsInherited { get; private set; }

		/// <summary>Index of the NVT this property applies to; 0 for none.</summary>
		public ushort ReferenceNvtIndex { get; private set; }

		public byte ReferenceNvtScope { get; private set; }

		public void SetReferenceNvt(ushort index, byte scope)
		{
			ReferenceNvtIndex = index;
			ReferenceNvtScope = scope;
		}
	}

	/// <summary>A functional profile with its NV and CP members.</summary>
	public class Fpt : ICloneable
	{
		private List<NvtReference> nvtReferences = new List<NvtReference>();
		private List<CptReference> cptReferences = new List<CptReference>();

		public Fpt(Catalog catalog, ushort index, string name, string headerName, string description, int key)
		{
			Catalog = catalog;
			Index = index;
			Name = name;
			Description = description;
			Key = key;
		}

		public Catalog Catalog { get; private set; }

		public int Index { get; private set; }

		public string Name { get; private set; }

		public string Description { get; private set; }

		public int Key { get; private set; }

		public bool Inherited { get; set; }

		/// <summary>"public.lon.types.&lt;pid&gt;.fpt.&lt;Name&gt;.&lt;Name&gt;", laid out like an NVT's.</summary>
		public string TypeName
		{
			get { return Catalog.TypesPackage + ".fpt." + Name + "." + Name; }
		}

		public IList<NvtReference> NvtReferences
		{
			get { return nvtReferences; }
		}

		public IList<CptReference> CptReferences
		{
			get { return cptReferences; }
		}

		public void AddNvtReference(NvtReference reference)
		{
			nvtReferences.Add(reference);
		}

		public void AddCptReference(CptReference reference)
		{
			cptReferences.Add(reference);
		}

		/// <summary>A copy with its own copies of the references.</summary>
		public object Clone()
		{
			var copy = (Fpt)MemberwiseClone();
			copy.nvtReferences = nvtReferences.Select(r => (NvtReference)r.Clone()).ToList();
			copy.cptReferences = cptReferences.Select(r => (CptReference)r.Clone()).ToList();
			return copy;
		}
	}

	public enum ServiceType
	{
		Undefined = 0,
		Acknowledged = 1,
		Repeated = 2,
		Unacknowledged = 3
	}

	/// <summary>What a profile member says about the type it references.</summary>
	public class NvtRefOptions
	{
		public Fpt Fpt { get; set; }

		public bool Principal { get; set; }

		public bool Mandatory { get; set; }

		public bool Input { get; set; }

		public bool Polled { get; set; }

		public ServiceType ServiceType { get; set; }

		/// <summary>Index of the referenced NVT (of the CPT, in a CptReference).</summary>
		public int ReferencedNvt { get; set; }

		public Scope ReferencedScope { get; set; }

		public int Member { get; set; }
	}

	/// <summary>A profile's network variable member.</summary>
	public class NvtReference : ICloneable
	{
		public NvtReference(ushort index, string name, string description, NvtRefOptions options)
		{
			Name = name;
			Description = description;
			Principal = options.Principal;
			Mandatory = options.Mandatory;
			Input = options.Input;
			Polled = options.Polled;
			ServiceType = options.ServiceType;
			ReferencedNvt = options.ReferencedNvt;
			ReferencedScope = options.ReferencedScope;
			Member = options.Member;
		}

		public string Name { get; private set; }

		public string Description { get; private set; }

		public Catalog Catalog { get; set; }

		public bool Principal { get; private set; }

		public bool Mandatory { get; private set; }

		public bool Input { get; private set; }

		public bool Polled { get; private set; }

		public ServiceType ServiceType { get; private set; }

		public int ReferencedNvt { get; private set; }

		public Scope ReferencedScope { get; private set; }

		public int Member { get; private set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	/// <summary>A profile's configuration property member; ReferencedNvt holds the CPT's index.</summary>
	public class CptReference : NvtReference
	{
		public CptReference(ushort index, string name, string description, NvtRefOptions options)
			: base(index, name, description, options)
		{
		}
	}
}
