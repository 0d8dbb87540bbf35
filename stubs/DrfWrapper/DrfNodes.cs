// Stand-in for the resource-file reader (DrfWrapper): the type tree of an NVT or CPT. Each
// <node type="..."> of the XML stand-in form is one parser; type is a DrfFieldType name, and
// Struct, Union and Array nodes hold their child nodes (an array one child per element).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MELSALIO.WorkStation.Lon.DrfWrapper
{
	public enum DrfFieldType
	{
		Unsupported,
		Array,
		Bitfield,
		Fixed,
		Float,
		Struct,
		Union,
		Bit,
		Bool,
		Byte,
		Double,
		Int,
		Long,
		Short,
		String,
		Time,
		Timer,
		ElapsedTimer,
		Variant,
		Char,
		Uchar,
		Signed16,
		Unsigned16,
		Signed32,
		Unsigned32,
		Signed,
		Unsigned,
		DoubleFloat,
		Enumeration,
		Reference
	}

	public class TreeNodeParser
	{
		protected readonly XElement e;

		internal TreeNodeParser(XElement element)
		{
			e = element;
		}

		/// <summary>The parser of the node's kind, or null for no node.</summary>
		internal static TreeNodeParser Create(XElement node)
		{
			if (node == null)
			{
				return null;
			}

			switch (Kind(node))
			{
				case DrfFieldType.Float: return new FloatNodeParser(node);
				case DrfFieldType.DoubleFloat: return new DoubleFloatNodeParser(node);
				case DrfFieldType.Char:
				case DrfFieldType.Uchar:
				case DrfFieldType.Signed16:
				case DrfFieldType.Unsigned16:
				case DrfFieldType.Signed32:
				case DrfFieldType.Unsigned32:
				case DrfFieldType.Signed:
				case DrfFieldType.Unsigned: return new NumericNodeParser(node);
				case DrfFieldType.Bitfield: return new BitfieldNodeParser(node);
				case DrfFieldType.Struct:
				case DrfFieldType.Union: return new StructUnionNodeParser(node);
				case DrfFieldType.Array: return new ArrayNodeParser(node);
				case DrfFieldType.Enumeration: return new EnumNodeParser(node);
				case DrfFieldType.Reference: return new ReferenceNodeParser(node);
				default: return new TreeNodeParser(node);
			}
		}

		private static DrfFieldType Kind(XElement node)
		{
			string type = Xml.Str(node, "type");
			return type == null ? DrfFieldType.Unsupported : Enum.Parse<DrfFieldType>(type);
		}

		public DrfFieldType fieldType => Kind(e);
		public string name => Xml.Str(e, "name");
		public ushort offset => (ushort)Xml.Num(e, "offset");
		public uint nameIndex => (uint)Xml.Num(e, "nameIndex");
		public byte nameSel => (byte)Xml.Num(e, "nameSel");
		public uint commentIndex => (uint)Xml.Num(e, "commentIndex");
		public byte commentSel => (byte)Xml.Num(e, "commentSel");
		public uint unitIndex => (uint)Xml.Num(e, "unitIndex");
		public byte unitSel => (byte)Xml.Num(e, "unitSel");

		internal IList<TreeNodeParser> Children() => e.Elements("node").Select(Create).ToList();
	}

	/// <summary>Raw value v is scaleA * 10^scaleB * (v + scaleC).</summary>
	public class NumericNodeParser : TreeNodeParser
	{
		internal NumericNodeParser(XElement element) : base(element)
		{
		}

		public short scaleA => (short)Xml.Num(e, "scaleA");
		public short scaleB => (short)Xml.Num(e, "scaleB");
		public short scaleC => (short)Xml.Num(e, "scaleC");
		public int minValid => (int)Xml.Num(e, "minValid");
		public int maxValid => (int)Xml.Num(e, "maxValid");
		public bool invalidValuePresent => Xml.Flag(e, "invalidValuePresent");
		public int invalidValue => (int)Xml.Num(e, "invalidValue");
	}

	public class FloatNodeParser : NumericNodeParser
	{
		internal FloatNodeParser(XElement element) : base(element)
		{
		}

		public float pMinValid => (float)Xml.Real(e, "pMinValid");
		public float pMaxValid => (float)Xml.Real(e, "pMaxValid");
	}

	public class DoubleFloatNodeParser : NumericNodeParser
	{
		internal DoubleFloatNodeParser(XElement element) : base(element)
		{
		}

		public double pMinValid => Xml.Real(e, "pMinValid");
		public double pMaxValid => Xml.Real(e, "pMaxValid");
	}

	/// <summary>bfSize bits from bitOffset in the byte at offset; scale and limits as a numeric.</summary>
	public class BitfieldNodeParser : NumericNodeParser
	{
		internal BitfieldNodeParser(XElement element) : base(element)
		{
		}

		public byte bfSize => (byte)Xml.Num(e, "bfSize");
		public byte bitOffset => (byte)Xml.Num(e, "bitOffset");
		public bool bitSigned => Xml.Flag(e, "bitSigned");
	}

	public class StructUnionNodeParser : TreeNodeParser
	{
		internal StructUnionNodeParser(XElement element) : base(element)
		{
			fields = Children();
		}

		public IList<TreeNodeParser> fields { get; }
		public ushort numFields => (ushort)fields.Count;
	}

	public class ArrayNodeParser : TreeNodeParser
	{
		internal ArrayNodeParser(XElement element) : base(element)
		{
			fields = Children();
		}

		/// <summary>One child node per element.</summary>
		public IList<TreeNodeParser> fields { get; }
		public ushort elements => (ushort)fields.Count;
	}

	/// <summary>A field whose values are the enumeration at index in the catalog of scope.</summary>
	public class EnumNodeParser : TreeNodeParser
	{
		internal EnumNodeParser(XElement element) : base(element)
		{
		}

		public ushort index => (ushort)Xml.Num(e, "index");
		public byte scope => (byte)Xml.Num(e, "scope");
		public int minVal => (int)Xml.Num(e, "minVal");
		public int maxVal => (int)Xml.Num(e, "maxVal");
	}

	/// <summary>A field laid out as the NVT at index in the catalog of scope.</summary>
	public class ReferenceNodeParser : TreeNodeParser
	{
		internal ReferenceNodeParser(XElement element) : base(element)
		{
		}

		public ushort index => (ushort)Xml.Num(e, "index");
		public byte scope => (byte)Xml.Num(e, "scope");
	}
}
