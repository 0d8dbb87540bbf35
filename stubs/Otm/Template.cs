// Stand-in for the workstation's object server: the template interfaces and enums (types,
// property declarations, declared instances) that the importer writes through.
using System.Collections.Generic;
using System.IO;
using Path = MELSALIO.WorkStation.IntegrationObjects.Simple.Communication.Path;
using MELSALIO.WorkStation.Otm.Template.InitContainer;

namespace MELSALIO.WorkStation.Otm
{
	public interface IClientObject
	{
		string Name { get; }
	}
}

namespace MELSALIO.WorkStation.Otm.Template
{
	public enum ConfigurabilityEnum { Never, Fixed, FixedAndDisplayed, File, Configurable }

	public enum RetainLevelEnum { None, Inactive, NeverRetain }

	public enum ScopeEnum { Local, Public, User }

	public enum VisibilityLevel { Mandatory, High, Advanced }

	public enum VariableReferenceEnum { None, Write }

	public enum PropertyTypeEnum { None, UserDefined }

	/// <summary>A package or a type: everything with a place on the server.</summary>
	public interface IPackageObject : IClientObject
	{
		string FullName { get; }

		Path Path { get; }
	}

	public interface IInheritableType : IPackageObject
	{
		string BaseTypeName { get; }

		bool IsAbstract { get; }

		string DisplayName { get; set; }

		string Description { get; set; }

		/// <summary>True when this type or one on its base chain has the given full name.</summary>
		bool IsA(string baseTypeName);

		/// <summary>The type's content as XML, in a fixed order; indented when <paramref name="indent"/>.</summary>
		string SerializeComl(bool indent);
	}

	public interface IPropertyOwnerType
	{
		/// <summary>Own and inherited declarations (an own one hides an inherited one of the same name).</summary>
		IList<IPropertyBaseDeclaration> GetPropertyDeclarations();
	}

	public interface IObjectType : IInheritableType, IPropertyOwnerType
	{
		string DefaultPropertyName { get; set; }

		string IconName { get; set; }

		/// <summary>A copy of the list of top-level declared instances.</summary>
		IList<IDeclaredInstanceDeclaration> DeclaredInstances { get; }

		void AddInterfaceType(string interfaceTypeName);

		IDeclaredInstanceDeclaration CreateInstanceDeclaration(IObjectType type, string name, string description, long flags);

		void RemoveDeclaredInstance(string name);

		T CreatePropertyDeclaration<T>(string tabName, string groupName, string name, string typeName, bool replaceExisting) where T : PropertyDeclaration, new();

		/// <summary>The own declaration of that name, else a copy of the inherited one (which becomes this type's own when a file is written through it), else null.</summary>
		IPropertyBaseDeclaration GetPropertyDeclaration(string name);

		IPropertyTabDeclaration GetPropertyTabDeclaration(string name);
	}

	public interface IPropertyType : IInheritableType
	{
		PropertyTypeEnum EnumType { get; set; }

		ICollection<PropertyTypeEnumDeclaration> Enums { get; }

		ICollection<PropertyTypeRangeDeclaration> Ranges { get; }
	}

	public interface ITemplate
	{
		IEnumerable<string> AllObjectNames { get; }
	}

	public interface IPropertyTabDeclaration
	{
		IPropertyGroupDeclaration GetPropertyGroupDeclaration(string name);
	}

	public interface IPropertyGroupDeclaration
	{
		/// <summary>The type's own declarations in this tab and group.</summary>
		IList<IPropertyBaseDeclaration> GetPropertyDeclarations();
	}

	public interface IPropertyBaseDeclaration
	{
		string Name { get; }

		string TypeName { get; set; }
	}

	public interface IPropertyDeclaration : IPropertyBaseDeclaration
	{
		string DisplayName { get; set; }

		string Description { get; set; }

		InitDeclaration InitDeclaration { get; set; }

		/// <summary>The init value, null when there is none or it was declared null.</summary>
		object InitValue { get; }

		bool IsCopy { get; set; }

		bool IsNullable { get; set; }

		bool IsOptional { get; set; }

		bool IsReadOnly { get; set; }

		bool IsStatic { get; set; }

		VisibilityLevel VisibilityLevel { get; set; }

		IUnit Unit { get; set; }

		IUnitDeclaration UnitDeclaration { get; }

		/// <summary>Sets Unit from "category.unit" (e.g. "40.1") and the unit's configurability.</summary>
		void SetUnitFromSerialization(string unit, ConfigurabilityEnum configurability);

		/// <summary>A stream whose bytes become the file content when it is closed; the file belongs to the type the declaration was asked through.</summary>
		Stream GetFileWriteStream();

		/// <summary>A stream over the file content, null when there is none.</summary>
		Stream GetFileReadStream();
	}

	public interface IParameterPropertyDeclaration : IPropertyDeclaration
	{
		bool Unique { get; set; }
	}

	public interface IVariablePropertyDeclaration : IPropertyDeclaration
	{
		RuntimeDeclaration Runtime { get; set; }

		ScopeEnum Scope { get; set; }

		VariableReferenceEnum VariableReference { get; set; }
	}

	public interface IUnit
	{
		int UnitCategoryId { get; }
	}

	public interface IUnitDeclaration
	{
		ConfigurabilityEnum Configurability { get; set; }
	}

	public interface IDeclaredInstanceDeclaration
	{
		string Name { get; }

		/// <summary>Full name of the instance's type.</summary>
		string TypeName { get; }

		/// <summary>Sets the instance's own value of a property (null when <paramref name="isNull"/>).</summary>
		void CreatePropertyInstanceDeclaration(string name, bool isNull, object value);

		/// <summary>The own value, else one made from the type's declaration of that name, else null.</summary>
		IPropertyInstanceDeclaration GetPropertyInstanceDeclaration(string name);
	}

	public interface IPropertyInstanceDeclaration
	{
		object Value { get; set; }
	}
}
