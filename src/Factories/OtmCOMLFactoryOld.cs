namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Factories
{
	using System;
	using System.Globalization;
	using IntegrationObjects.Simple.Communication;
	using LonTypesLibrary;
	using LonTypesLibrary.Types;
	using Otm.OperationContext;
	using Otm.Template;

	/// <summary>
	/// Rebuilds NVTs, CPTs and enumerations from types already on the object server, reading back
	/// what ImportableNvt, ImportableCpt and ImportableEnumeration wrote, so that new kits can refer
	/// to them. The results belong to no catalog; their type names are the server's full names in
	/// public form.
	/// </summary>
	public class OtmCOMLFactoryOld
	{
		private const string DrfIndexPrefix = "DrfIndex: ";

		public Nvt GetNvt(ProgramId programId, IObjectType nvtType, IWriteOperationContext context, Path serverPath)
		{
			return AddFields(new Nvt(null, GetIndex(nvtType), nvtType.DisplayName, nvtType.Description), nvtType);
		}

		public Cpt GetCpt(ProgramId programId, IObjectType cptType, IWriteOperationContext context, Path serverPath)
		{
			var cpt = new Cpt(null, GetIndex(cptType), cptType.DisplayName, cptType.Description,
				GetInitValue(cptType, "DefaultValue"), GetInitValue(cptType, "MinimumValue"),
				GetInitValue(cptType, "MaximumValue"), GetInitValue(cptType, "Inherited") == "1");
			return (Cpt)AddFields(cpt, cptType);
		}

		/// <summary>
		/// The index is read from the description ("DrfIndex: 5"); without one there is no entry to
		/// rebuild and null is returned.
		/// </summary>
		public static EnumerationType GetEnumeration(ProgramId programId, IPropertyType enumerationType)
		{
			int index;
			var description = enumerationType.Description ?? string.Empty;
			if (!description.StartsWith(DrfIndexPrefix, StringComparison.Ordinal) ||
				!int.TryParse(description.Substring(DrfIndexPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
			{
				return null;
			}

			var enumeration = new EnumerationType(index, enumerationType.DisplayName, enumerationType.FullName);
			foreach (var declaration in enumerationType.Enums)
			{
				enumeration.AddEnumerationValue(declaration.Value, declaration.Name);
			}

			return enumeration;
		}

		/// <summary>
		/// Each top-level declared instance becomes a field; the type name gets a leading "public."
		/// where it has none, which callers cut again for "lon." types.
		/// </summary>
		private static Nvt AddFields(Nvt nvt, IObjectType type)
		{
			nvt.TypeName = type.FullName.StartsWith("public.", StringComparison.Ordinal) ? type.FullName : "public." + type.FullName;
			foreach (DeclaredInstanceDeclaration instance in type.DeclaredInstances)
			{
				nvt.AddField(GetField(instance));
			}

			return nvt;
		}

		/// <summary>
		/// Structure and union instances become containers holding their child instances; any other
		/// instance becomes a plain field that only carries its type's full name. Every field keeps
		/// the hidden flag it was declared with.
		/// </summary>
		private static Field GetField(DeclaredInstanceDeclaration instance)
		{
			Field field;
			if (IsType(instance, "lon.types.Structure") || IsType(instance, LonTypeConstants.LonTypesUnion))
			{
				Container container = IsType(instance, "lon.types.Structure")
					? (Container)new LonStructure(instance.Name, instance.Description, string.Empty)
					: new Union(instance.Name, instance.Description, string.Empty);
				foreach (DeclaredInstanceDeclaration child in instance.DeclaredInstances)
				{
					container.AddField(GetField(child));
				}

				field = container;
			}
			else
			{
				field = new LonString(DataType.Unsupported, 0, instance.Name);
				field.Description = instance.Description;
				field.TypeName = instance.TypeName;
			}

			field.IsHidden = (instance.Flags & 2) != 0; // OIFLAG_HIDDEN
			int startByte;
			var byteOffset = instance.GetPropertyInstanceDeclaration("ByteOffset");
			if (byteOffset != null &&
				int.TryParse(Convert.ToString(byteOffset.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out startByte))
			{
				field.StartByte = startByte;
			}

			return field;
		}

		private static bool IsType(IDeclaredInstanceDeclaration instance, string typeName)
		{
			return string.Equals(instance.TypeName, typeName, StringComparison.OrdinalIgnoreCase);
		}

		private static ushort GetIndex(IObjectType type)
		{
			ushort index;
			ushort.TryParse(GetInitValue(type, "Index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out index);
			return index;
		}

		/// <summary>
		/// The init value of the type's own or inherited declaration, empty when there is none.
		/// </summary>
		private static string GetInitValue(IObjectType type, string propertyName)
		{
			var declaration = type.GetPropertyDeclaration(propertyName) as IPropertyDeclaration;
			return declaration == null ? string.Empty : Convert.ToString(declaration.InitValue, CultureInfo.InvariantCulture);
		}
	}
}
