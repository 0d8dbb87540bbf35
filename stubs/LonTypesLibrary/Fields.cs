// Stand-in for the LON types library: the fields of a LON type (structures, unions, arrays,
// strings, scaled numerics, enumeration and NVT references).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MELSALIO.WorkStation.Lon.LonTypesLibrary.Types
{
	/// <summary>Network data types, under both the generic and the LonMark names.</summary>
	public enum DataType
	{
		Unsupported = 0,
		Array = 1,
		Bitfield = 2,
		Fixed = 3,
		Float = 4,
		Struct = 5,
		Union = 6,
		Bit = 7,
		Bool = 8,
		Int8 = 9,
		Byte = 10,
		Double = 11,
		Int = 12,
		Long = 13,
		Short = 14,
		String = 15,
		Time = 16,
		Timer = 17,
		Variant = 18,
		SignedShort = 19,
		UnsignedShort = 20,
		SignedLong = 21,
		UnsignedLong = 22,
		SignedQuad = 23,
		UnsignedQuad = 24,
		DoubleFloat = 25,
		Combined = 26
	}

	public enum InstanceType
	{
		Primitive,
		Container
	}

	public abstract class LonType : ICloneable
	{
		protected LonType(string baseTypeName, string name, string description)
		{
			BaseTypeName = TypeName = baseTypeName;
			Name = name;
			Description = description;
		}

		public string Name { get; set; }

		public string Description { get; set; }

		/// <summary>The object type's full name; the base type until the importer names it.</summary>
		public string TypeName { get; set; }

		/// <summary>The built-in server type it derives from, e.g. "lon.types.Integer".</summary>
		public string BaseTypeName { get; private set; }

		public virtual object Clone()
		{
			return MemberwiseClone();
		}
	}

	public interface IField
	{
		string Name { get; set; }

		string Description { get; set; }

		string TypeName { get; set; }

		string BaseTypeName { get; }

		int StartByte { get; }

		bool IsHidden { get; }

		InstanceType IsInstanceType { get; }
	}

	public abstract class Field : LonType, IField
	{
		protected Field(string baseTypeName, string name, string description, string unit)
			: base(baseTypeName, name, description)
		{
			Unit = unit;
		}

		/// <summary>The NVT the field belongs to.</summary>
		public Nvt Nvt { get; set; }

		public string Unit { get; set; }

		public int StartByte { get; set; }

		public int Dimension { get; set; }

		public bool IsHidden { get; set; }

		public virtual InstanceType IsInstanceType
		{
			get { return InstanceType.Primitive; }
		}

		/// <summary>Hands the field (and its children) of one NVT over to another, used when an NVT is cloned.</summary>
		internal virtual void MoveTo(Nvt from, Nvt to)
		{
			if (Nvt == from)
			{
				Nvt = to;
			}
		}
	}

	public interface IContainer
	{
		IList<IField> Fields { get; }
	}

	public abstract class Container : Field, IContainer
	{
		private List<IField> fields = new List<IField>();

		protected Container(string baseTypeName, string name, string description, string unit)
			: base(baseTypeName, name, description, unit)
		{
		}

		public IList<IField> Fields
		{
			get { return fields; }
		}

		public override InstanceType IsInstanceType
		{
			get { return InstanceType.Container; }
		}

		public void AddField(IField field)
		{
			fields.Add(field);
		}

		public void Clear()
		{
			fields.Clear();
		}

		/// <summary>A copy holding copies of the fields, nested containers included.</summary>
		public override object Clone()
		{
			var copy = (Container)base.Clone();
			copy.fields = fields.Select(f => (IField)((ICloneable)f).Clone()).ToList();
			return copy;
		}

		internal override void MoveTo(Nvt from, Nvt to)
		{
			base.MoveTo(from, to);
			foreach (var field in fields.OfType<Field>())
			{
				field.MoveTo(from, to);
			}
		}
	}

	public class LonStructure : Container
	{
		public LonStructure(string name, string description, string unit)
			: base("lon.types.Structure", name, description, unit)
		{
		}

		/// <summary>Index of the NVT whose fields this structure copies; 0 for none.</summary>
		public ushort ReferenceNvtIndex { get; private set; }

		public byte ReferenceNvtScope { get; private set; }

		public void SetReferenceNvt(ushort index, byte scope)
		{
			ReferenceNvtIndex = index;
			ReferenceNvtScope = scope;
		}
	}

	public class Union : Container
	{
		public Union(string name, string description, string unit)
			: base(LonTypeConstants.LonTypesUnion, name, description, unit)
		{
		}
	}

	public class LonArray : Container
	{
		public LonArray(string name, string description, string unit)
			: base("lon.types.Array", name, description, unit)
		{
		}
	}

	public abstract class Primitive : Field
	{
		protected Primitive(string baseTypeName, DataType dataType, int size, string name, string unit)
			: base(baseTypeName, name, string.Empty, unit)
		{
			NetworkDataType = dataType;
			Size = size;
		}

		public DataType NetworkDataType { get; private set; }

		/// <summary>Size in bits.</summary>
		public int Size { get; private set; }
	}

	public class LonString : Primitive
	{
		public LonString(DataType dataType, int sizeInBits, string name)
			: base("lon.types.String", dataType, sizeInBits, name, string.Empty)
		{
		}
	}

	/// <summary>A numeric field: limits and invalid value in engineering units, raw = value / (A × 10^B) - C.</summary>
	public abstract class Numeric<T> : Primitive where T : struct
	{
		protected Numeric(string baseTypeName, DataType dataType, int size, int scaleA, int scaleB, int scaleC,
			T min, T max, bool hasInvalid, T invalid, string unit)
			: base(baseTypeName, dataType, size, string.Empty, unit)
		{
			ScaleA = scaleA;
			ScaleB = scaleB;
			ScaleC = scaleC;
			Min = min;
			Max = max;
			HasInvalid = hasInvalid;
			Invalid = invalid;
		}

		public int ScaleA { get; private set; }

		public int ScaleB { get; private set; }

		public int ScaleC { get; private set; }

		public T Min { get; private set; }

		public T Max { get; private set; }

		public bool HasInvalid { get; private set; }

		public T Invalid { get; private set; }

		/// <summary>Bit offset of a bitfield within its byte.</summary>
		public int Offset { get; set; }

		/// <summary>a × 10^b × (raw + c) as T; integers are rounded (unsigned ones wrap as in C).</summary>
		public static T Scale(int a, int b, int c, int rawValue)
		{
			var value = a * Math.Pow(10, b) * ((double)rawValue + c);
			if (typeof(T) == typeof(double))
			{
				return (T)(object)value;
			}

			var whole = (long)Math.Round(value, MidpointRounding.AwayFromZero);
			return (T)Convert.ChangeType(typeof(T) == typeof(uint) ? unchecked((uint)whole) : (object)whole, typeof(T), CultureInfo.InvariantCulture);
		}

		public static object CastValue<TValue>(TValue value)
		{
			return Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
	}

	public class LonInteger : Numeric<int>
	{
		public LonInteger(string baseTypeName, DataType dataType, int size, int scaleA, int scaleB, int scaleC,
			int min, int max, bool hasInvalid, int invalid, string unit)
			: base(baseTypeName, dataType, size, scaleA, scaleB, scaleC, min, max, hasInvalid, invalid, unit)
		{
		}
	}

	public class UnsignedInteger : Numeric<uint>
	{
		public UnsignedInteger(string baseTypeName, DataType dataType, int size, int scaleA, int scaleB, int scaleC,
			uint min, uint max, bool hasInvalid, uint invalid, string unit)
			: base(baseTypeName, dataType, size, scaleA, scaleB, scaleC, min, max, hasInvalid, invalid, unit)
		{
		}
	}

	public class LonDouble : Numeric<double>
	{
		public LonDouble(string baseTypeName, DataType dataType, int size, int scaleA, int scaleB, int scaleC,
			double min, double max, bool hasInvalid, double invalid, string unit)
			: base(baseTypeName, dataType, size, scaleA, scaleB, scaleC, min, max, hasInvalid, invalid, unit)
		{
		}
	}

	/// <summary>A field whose values are those of an enumeration of the catalog for its scope.</summary>
	public class EnumerationReference : Field
	{
		public EnumerationReference(byte scope, int min, int max, string unit)
			: base(LonTypeConstants.LonTypesEnumeration, string.Empty, string.Empty, unit)
		{
			Scope = scope;
		}

		public byte Scope { get; private set; }

		/// <summary>Index of the enumeration in its catalog.</summary>
		public ushort Index { get; set; }

		public Catalog Catalog { get; set; }
	}

	/// <summary>A field standing for another NVT of the catalog for its scope.</summary>
	public class NvtProxy : Field
	{
		public NvtProxy(byte scope, string name)
			: base(LonTypeConstants.LonTypesNvt, name, string.Empty, string.Empty)
		{
		}

		/// <summary>Index of the referenced NVT.</summary>
		public ushort Index { get; set; }
	}
}
