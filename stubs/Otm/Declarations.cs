// Stand-in for the workstation's object server: property declarations (parameters and variables)
// with their init values, units, runtime flags and file content; property type enum and range entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using MELSALIO.WorkStation.Otm.OperationContext.Entities;
using MELSALIO.WorkStation.Otm.Template.InitContainer;

namespace MELSALIO.WorkStation.Otm.Template
{
	/// <summary>What parameters and variables share. Made by IObjectType.CreatePropertyDeclaration.</summary>
	public abstract class PropertyDeclaration : IPropertyDeclaration
	{
		private readonly UnitDeclaration unitDeclaration = new UnitDeclaration();
		private byte[] fileContent;
		private List<PropertyDeclaration> adoptingDeclarations;

		public string Name { get; internal set; }

		public string TypeName { get; set; }

		internal string TabName { get; set; }

		internal string GroupName { get; set; }

		public string DisplayName { get; set; }

		public string Description { get; set; }

		public InitDeclaration InitDeclaration { get; set; }

		public object InitValue
		{
			get { return InitDeclaration == null || InitDeclaration.IsNull ? null : InitDeclaration.Value; }
		}

		public bool IsCopy { get; set; }

		public bool IsNullable { get; set; }

		public bool IsOptional { get; set; }

		public bool IsReadOnly { get; set; }

		public bool IsStatic { get; set; }

		public VisibilityLevel VisibilityLevel { get; set; }

		public IUnit Unit { get; set; }

		public IUnitDeclaration UnitDeclaration
		{
			get { return unitDeclaration; }
		}

		public void SetUnitFromSerialization(string unit, ConfigurabilityEnum configurability)
		{
			Unit = new Unit(unit);
			unitDeclaration.Configurability = configurability;
		}

		/// <summary>A copy handed out by a derived type joins that type's declarations, so the file is the type's alone.</summary>
		public Stream GetFileWriteStream()
		{
			if (adoptingDeclarations != null && !adoptingDeclarations.Contains(this))
			{
				adoptingDeclarations.Add(this);
			}

			return new SystemPtFileStream(bytes => fileContent = bytes);
		}

		public Stream GetFileReadStream()
		{
			return fileContent == null ? null : new MemoryStream(fileContent, false);
		}

		internal PropertyDeclaration CopyFor(List<PropertyDeclaration> declarations)
		{
			var copy = (PropertyDeclaration)MemberwiseClone();
			copy.adoptingDeclarations = declarations;
			return copy;
		}

		internal virtual XElement ToXml()
		{
			return new XElement(
				"property",
				Attr("name", Name), Attr("type", TypeName), Attr("tab", TabName), Attr("group", GroupName),
				Attr("displayName", DisplayName), Attr("description", Description), Attr("init", InitValue),
				Attr("copy", IsCopy), Attr("nullable", IsNullable), Attr("optional", IsOptional),
				Attr("readOnly", IsReadOnly), Attr("static", IsStatic), Attr("visibility", VisibilityLevel),
				Attr("unit", Unit), Attr("unitConfigurability", unitDeclaration.Configurability),
				fileContent == null ? null : new XElement("file", Convert.ToBase64String(fileContent)));
		}

		internal static XAttribute Attr(string name, object value)
		{
			return value == null ? null : new XAttribute(name, value);
		}
	}

	public class ParameterPropertyDeclaration : PropertyDeclaration, IParameterPropertyDeclaration
	{
		public bool Unique { get; set; }

		public bool IsRTWriteable { get; set; }

		internal override XElement ToXml()
		{
			var element = base.ToXml();
			element.Add(Attr("unique", Unique), Attr("rtWriteable", IsRTWriteable));
			return element;
		}
	}

	public class VariablePropertyDeclaration : PropertyDeclaration, IVariablePropertyDeclaration
	{
		public VariablePropertyDeclaration()
		{
			Runtime = new RuntimeDeclaration();
		}

		public RuntimeDeclaration Runtime { get; set; }

		public ScopeEnum Scope { get; set; }

		public VariableReferenceEnum VariableReference { get; set; }

		internal override XElement ToXml()
		{
			var element = base.ToXml();
			element.Name = "variable";
			element.Add(Attr("scope", Scope), Attr("variableReference", VariableReference));
			if (Runtime != null)
			{
				element.Add(new XElement(
					"runtime",
					Attr("forceable", Runtime.Forceable.Value), Attr("forceableConfigurability", Runtime.Forceable.Configurability),
					Attr("readOnly", Runtime.ReadOnly.Value), Attr("readOnlyConfigurability", Runtime.ReadOnly.Configurability),
					Attr("retainLevel", Runtime.RetainLevel.Value), Attr("retainLevelConfigurability", Runtime.RetainLevel.Configurability)));
			}

			return element;
		}
	}

	/// <summary>The runtime flags of a variable.</summary>
	public class RuntimeDeclaration
	{
		private readonly RuntimeFlag<bool> forceable = new RuntimeFlag<bool>();
		private readonly RuntimeFlag<bool> readOnly = new RuntimeFlag<bool>();
		private readonly RuntimeFlag<RetainLevelEnum> retainLevel = new RuntimeFlag<RetainLevelEnum>();

		public RuntimeFlag<bool> Forceable
		{
			get { return forceable; }
		}

		public RuntimeFlag<bool> ReadOnly
		{
			get { return readOnly; }
		}

		public RuntimeFlag<RetainLevelEnum> RetainLevel
		{
			get { return retainLevel; }
		}
	}

	public class RuntimeFlag<T>
	{
		public T Value { get; set; }

		public ConfigurabilityEnum Configurability { get; set; }
	}

	internal class Unit : IUnit
	{
		private readonly string serialization;

		/// <summary>From "category.unit", e.g. "40.1" is unit 1 of category 40.</summary>
		internal Unit(string serialization)
		{
			this.serialization = serialization;
			UnitCategoryId = int.Parse(serialization.Split('.')[0], System.Globalization.CultureInfo.InvariantCulture);
		}

		public int UnitCategoryId { get; private set; }

		public override string ToString()
		{
			return serialization;
		}
	}

	internal class UnitDeclaration : IUnitDeclaration
	{
		public ConfigurabilityEnum Configurability { get; set; }
	}

	/// <summary>One named value of an enumeration property type.</summary>
	public class PropertyTypeEnumDeclaration
	{
		public PropertyTypeEnumDeclaration(IPropertyType owner, string name, int value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public int Value { get; private set; }
	}

	/// <summary>One allowed range of a property type (a single value when Min equals Max).</summary>
	public class PropertyTypeRangeDeclaration
	{
		public PropertyTypeRangeDeclaration(IPropertyType owner, string min, string max)
		{
			Min = min;
			Max = max;
		}

		public string Min { get; private set; }

		public string Max { get; private set; }
	}
}

namespace MELSALIO.WorkStation.Otm.Template.InitContainer
{
	/// <summary>The init value of a property declaration.</summary>
	public class InitDeclaration
	{
		private InitDeclaration(string value, bool isNull)
		{
			Value = value;
			IsNull = isNull;
		}

		public string Value { get; private set; }

		public bool IsNull { get; private set; }

		public static InitDeclaration Create(IPropertyDeclaration owner, string value, bool isNull)
		{
			return new InitDeclaration(value, isNull);
		}
	}
}

namespace MELSALIO.WorkStation.Otm.OperationContext.Entities
{
	/// <summary>Collects written bytes and hands them to the declaration when closed.</summary>
	public class SystemPtFileStream : MemoryStream
	{
		private Action<byte[]> store;

		internal SystemPtFileStream(Action<byte[]> store)
		{
			this.store = store;
		}

		protected override void Dispose(bool disposing)
		{
			if (store != null)
			{
				store(ToArray());
				store = null;
			}

			base.Dispose(disposing);
		}
	}
}
