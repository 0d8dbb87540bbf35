// Stand-in for the resource-file reader (DrfWrapper): the entries of type and profile files
// (enumerations, NVTs, CPTs, functional profiles and their NV/CP members), read from the XML
// stand-in form. An index with no entry gives a parser over nothing (valid false, numbers 0).
using System;
using System.Linq;
using System.Xml.Linq;

namespace MELSALIO.WorkStation.Lon.DrfWrapper
{
	/// <summary>&lt;enum tag fileName&gt; with &lt;member value name/&gt; children numbered from 1.</summary>
	public class EnumerationParser
	{
		private readonly XElement e;

		internal EnumerationParser(XElement element)
		{
			e = element;
		}

		public bool valid => e != null;
		public string tag => Xml.Str(e, "tag");
		public string fileName => Xml.Str(e, "fileName");
		public ushort memberCount => Xml.Count(e, "member");

		public EnumerationMember GetEnumMemberNameByIndex(ushort index) => new EnumerationMember(Xml.Nth(e, "member", index));
	}

	public class EnumerationMember
	{
		private readonly XElement e;

		internal EnumerationMember(XElement element)
		{
			e = element;
		}

		public string memberName => Xml.Str(e, "name");
		public long value => Xml.Num(e, "value");
	}

	/// <summary>&lt;nvt&gt; holding one root &lt;node&gt;.</summary>
	public class NVTParser : IDisposable
	{
		protected readonly XElement e;

		internal NVTParser(XElement element)
		{
			e = element;
		}

		public bool valid => e != null;

		public TreeNodeParser GetRootNodeParser() => TreeNodeParser.Create(e?.Element("node"));

		public void Dispose()
		{
		}
	}

	/// <summary>&lt;cpt inheritable init min max&gt; holding one root &lt;node&gt;; init/min/max are hex bytes.</summary>
	public class CPTParser : NVTParser
	{
		internal CPTParser(XElement element) : base(element)
		{
		}

		public bool inheritable => Xml.Flag(e, "inheritable");
		public byte[] init => Xml.Hex(e, "init");
		public byte[] min => Xml.Hex(e, "min");
		public byte[] max => Xml.Hex(e, "max");
	}

	/// <summary>&lt;fpt&gt; with &lt;nv&gt; and &lt;cp&gt; members, each kind numbered from 1.</summary>
	public class FPTParser
	{
		private readonly XElement e;

		internal FPTParser(XElement element)
		{
			e = element;
		}

		public string name => Xml.Str(e, "name");
		public int key => (int)Xml.Num(e, "key");
		public bool inherited => Xml.Flag(e, "inherited");
		public ushort principalNV => (ushort)Xml.Num(e, "principalNV");
		public uint nameIndex => (uint)Xml.Num(e, "nameIndex");
		public byte nameScope => (byte)Xml.Num(e, "nameScope");
		public uint commentIndex => (uint)Xml.Num(e, "commentIndex");
		public byte commentScope => (byte)Xml.Num(e, "commentScope");
		public ushort mandatoryNVTs => Count("nv", true);
		public ushort optionalNVTs => Count("nv", false);
		public ushort mandatoryCPTs => Count("cp", true);
		public ushort optionalCPTs => Count("cp", false);

		public FPTNVParser GetFPTNV(ushort index) => new FPTNVParser(Xml.Nth(e, "nv", index));
		public FPTCPParser GetFPTCP(ushort index) => new FPTCPParser(Xml.Nth(e, "cp", index));

		private ushort Count(string member, bool mandatory) =>
			(ushort)(e == null ? 0 : e.Elements(member).Count(m => Xml.Flag(m, "mandatory") == mandatory));
	}

	/// <summary>What a profile's NV and CP members share.</summary>
	public abstract class FPTMemberParser
	{
		protected readonly XElement e;

		internal FPTMemberParser(XElement element)
		{
			e = element;
		}

		public string name => Xml.Str(e, "name");
		public bool mandatory => Xml.Flag(e, "mandatory");
		public ushort memNumber => (ushort)Xml.Num(e, "memNumber");
		public uint descIndex => (uint)Xml.Num(e, "descIndex");
		public byte descScope => (byte)Xml.Num(e, "descScope");
	}

	/// <summary>A profile's CP member.</summary>
	public class FPTCPParser : FPTMemberParser
	{
		internal FPTCPParser(XElement element) : base(element)
		{
		}

		public ushort cptRefIndex => (ushort)Xml.Num(e, "cptRefIndex");
		public byte cptRefScope => (byte)Xml.Num(e, "cptRefScope");
	}

	/// <summary>A profile's NV member; flags: 0x80 input, 0x40 polled, 0x20 ack, 0x10 repeated, 0x08 unack.</summary>
	public class FPTNVParser : FPTMemberParser
	{
		internal FPTNVParser(XElement element) : base(element)
		{
		}

		public byte flags => (byte)Xml.Num(e, "flags");
		public ushort nvtRefIndex => (ushort)Xml.Num(e, "nvtRefIndex");
		public byte nvtRefScope => (byte)Xml.Num(e, "nvtRefScope");
	}
}
