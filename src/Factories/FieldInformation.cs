/*
 * Holds one field's data for a network variable type and copies it into a Field, building the
 * field's type name on the way. The constructor builds a fixed prefix from the Nvt path and keeps
 * it in mInitResult. Each typed Transfer overload restarts mResult from that prefix, appends a
 * suffix made from its arguments, and stores the result in TypeName. It then calls the plain
 * Transfer(Field), which copies every property, TypeName included, into the target. The plain
 * overload alone reuses whatever TypeName was last built.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Factories
{
	using LonTypesLibrary;
	using LonTypesLibrary.Types;
	using DrfWrapper;

	public class FieldInformation
	{
		private string mResult;
		private readonly string mInitResult;

		#region Properties
		public Nvt Nvt { get; private set; }
		public DrfFieldType FieldType { get; private set; }
		
		public string Name { get; private set; }
		
		public string TypeName { get; private set; }
		
		public string Description { get; private set; }
		
		public string Unit { get; private set; }
		
		public int ByteOffset { get; private set; }
		#endregion

		public FieldInformation(Nvt nvt, DrfFieldType fieldType
			, string name, string description, string unit, int offset)
		{
			Nvt = nvt;
			FieldType = fieldType;
			Name = name;
			Description = description;
			Unit = unit;
			ByteOffset = offset;

			// The first occurrence of the public types prefix is cut out and only the text before
			// the first remaining dot is kept, so a path of prefix + "abc.def" gives "abc" and
			// TypeName prefix + "abc.flds.".
			var path = Nvt.Path;
			path = BoostReplaceFirst(path, LonTypeConstants.PublicLonTypesPrefix, string.Empty);

			var classIndex = path.IndexOf('.');
			if (classIndex != -1)
			{
				path = path.Substring(0, classIndex);
			}

			mResult = LonTypeConstants.PublicLonTypesPrefix;
			mResult += path;
			mResult += ".flds.";
			TypeName = mResult;
			mInitResult = mResult;
		}

		/// <summary>
		/// Replaces only the first ordinal occurrence of match; when there is none, source comes
		/// back unchanged.
		/// </summary>
		private static string BoostReplaceFirst(string source, string match, string replace)
		{
			var index = source.IndexOf(match, System.StringComparison.Ordinal);
			if (index != -1)
			{
				return source.Substring(0, index) + replace + source.Substring(index + match.Length);
			}

			return source;
		}

		public static string ToString(string prefix, int arg)
		{
			return prefix + arg;
		}

		private void BuildTypeName(string baseType)
		{
			var baseTypeShort = baseType;
			// LastIndexOf gives -1 when there is no dot, so the +1 keeps the whole string; "a.b.c"
			// keeps "c".
			var lastIndexOf = baseTypeShort.LastIndexOf('.') + 1;
			baseTypeShort = baseTypeShort.Substring(lastIndexOf);

			mResult = mInitResult;
			mResult += baseTypeShort;
		}

		public void Transfer(Field field, ulong progId, string enumType)
		{
			if (FieldType == DrfFieldType.Enumeration)
			{
				// Only enumerations get a rebuilt name; other field types keep the TypeName from
				// the constructor or an earlier transfer. With enumType "x.y.color", progId 5 and
				// Unit "u1", the name becomes prefix + "color_pid5_uu1".
				var name = string.IsNullOrEmpty(enumType) ? Name : enumType;
				var lastIndexOf = name.LastIndexOf('.') + 1;
				name = name.Substring(lastIndexOf);
				
				mResult = mInitResult;
				mResult += name;
				mResult += "_pid";
				mResult += progId;
				if (!string.IsNullOrEmpty(Unit))
				{
					mResult += "_u";
					mResult += Unit;
				}
				TypeName = mResult;
			}
			Transfer(field);
		}

		public void Transfer(Field field)
		{
			field.Nvt = this.Nvt;
			field.Name = Name;
			field.Description = Description;
			field.TypeName = TypeName;
			field.Unit = Unit;
			field.StartByte = ByteOffset;
		}

		public void Transfer(Field field, string baseType, string min, string max, int scaleA, int scaleB, int scaleC, bool hasInvalid, string invalid, int size)
		{
			// BuildTypeName resets mResult to the prefix, so suffixes from an earlier call do not
			// pile up.
			BuildTypeName(baseType);
			
			if (!string.IsNullOrEmpty(min))
			{
				mResult += "_min";
				mResult += min;
			}

			// The max part is always written, even when max is empty, whereas min, size and
			// invalid are written only when set.
			mResult += "_max";
			mResult += max;

			if (size > 0)
			{
				mResult += "_size";
				mResult += size;
			}

			if (hasInvalid && !string.IsNullOrEmpty(invalid))
			{
				mResult += "_x";
				mResult += invalid;
			}

			// The scale parts are skipped when scaleA is zero or when the scale is exactly A=1,
			// B=0, C=0. With base type "lon.types.UnsignedLong", min "0", max "65535", size 0, no
			// invalid value and that scale, the result is prefix + "UnsignedLong_min0_max65535".
			if (scaleA != 0)
			{
				if (scaleA != 1 || scaleB != 0 || scaleC != 0)
				{
					mResult += "_A" + scaleA;
					mResult += "_B" + scaleB;
					mResult += "_C" + scaleC;
				}
			}

			if (!string.IsNullOrEmpty(Unit))
			{
				mResult += "_u";
				mResult += Unit;
			}

			TypeName = mResult;
			Transfer(field);
		}
		
	}
}
