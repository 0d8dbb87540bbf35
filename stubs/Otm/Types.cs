// Stand-in for the workstation's object server: packages, object types, property types and
// declared instances as plain in-memory objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Otm
{
	/// <summary>Anything stored on the stand-in server: a package or a type, placed by its dotted full name.</summary>
	public abstract class ServerObject : IPackageObject
	{
		internal ServerObject(InMemoryOperationContext server, string fullName)
		{
			Server = server;
			FullName = fullName;
		}

		internal InMemoryOperationContext Server { get; private set; }

		public string FullName { get; internal set; }

		public string Name
		{
			get { return FullName.Substring(FullName.LastIndexOf('.') + 1); }
		}

		public Path Path
		{
			get { return Server.PathOf(FullName); }
		}
	}

	public class Package : ServerObject
	{
		internal Package(InMemoryOperationContext server, string fullName) : base(server, fullName)
		{
		}
	}
}

namespace MELSALIO.WorkStation.Otm.Template
{
	internal abstract class TypeObject : ServerObject, IInheritableType
	{
		protected TypeObject(InMemoryOperationContext server, string fullName, string baseTypeName) : base(server, fullName)
		{
			BaseTypeName = baseTypeName;
		}

		public string BaseTypeName { get; private set; }

		public bool IsAbstract { get; internal set; }

		public string DisplayName { get; set; }

		public string Description { get; set; }

		internal TypeObject BaseType
		{
			get { return Server.Find(BaseTypeName) as TypeObject; }
		}

		public bool IsA(string baseTypeName)
		{
			for (var type = this; type != null; type = type.BaseType)
			{
				if (InMemoryOperationContext.Same(type.FullName, baseTypeName))
				{
					return true;
				}
			}

			return false;
		}

		public string SerializeComl(bool indent)
		{
			return ToXml().ToString(indent ? SaveOptions.None : SaveOptions.DisableFormatting);
		}

		protected abstract XElement ToXml();

		protected XElement Header(string kind)
		{
			return new XElement(
				kind,
				PropertyDeclaration.Attr("name", FullName), PropertyDeclaration.Attr("base", BaseTypeName),
				PropertyDeclaration.Attr("abstract", IsAbstract), PropertyDeclaration.Attr("displayName", DisplayName),
				PropertyDeclaration.Attr("description", Description));
		}
	}

	internal class ObjectType : TypeObject, IObjectType
	{
		private readonly List<string> interfaces = new List<string>();
		private readonly List<PropertyDeclaration> declarations = new List<PropertyDeclaration>();
		private readonly List<DeclaredInstanceDeclaration> instances = new List<DeclaredInstanceDeclaration>();

		internal ObjectType(InMemoryOperationContext server, string fullName, string baseTypeName) : base(server, fullName, baseTypeName)
		{
		}

		public string DefaultPropertyName { get; set; }

		public string IconName { get; set; }

		public IList<IDeclaredInstanceDeclaration> DeclaredInstances
		{
			get { return instances.ToList<IDeclaredInstanceDeclaration>(); }
		}

		public void AddInterfaceType(string interfaceTypeName)
		{
			if (!interfaces.Contains(interfaceTypeName, StringComparer.OrdinalIgnoreCase))
			{
				interfaces.Add(interfaceTypeName);
			}
		}

		public IDeclaredInstanceDeclaration CreateInstanceDeclaration(IObjectType type, string name, string description, long flags)
		{
			return DeclaredInstanceDeclaration.Add(instances, Server, type.FullName, name, description, flags, false);
		}

		public void RemoveDeclaredInstance(string name)
		{
			instances.RemoveAll(i => InMemoryOperationContext.Same(i.Name, name));
		}

		/// <summary>Makes an own declaration; one of that name is replaced when <paramref name="replaceExisting"/>, else InvalidOperationException.</summary>
		public T CreatePropertyDeclaration<T>(string tabName, string groupName, string name, string typeName, bool replaceExisting) where T : PropertyDeclaration, new()
		{
			var index = declarations.FindIndex(d => InMemoryOperationContext.Same(d.Name, name));
			if (index >= 0 && !replaceExisting)
			{
				throw new InvalidOperationException("Property '" + name + "' is already declared on " + FullName + ".");
			}

			var declaration = new T { Name = name, TypeName = typeName, TabName = tabName, GroupName = groupName };
			if (index >= 0)
			{
				declarations[index] = declaration;
			}
			else
			{
				declarations.Add(declaration);
			}

			return declaration;
		}

		public IPropertyBaseDeclaration GetPropertyDeclaration(string name)
		{
			var declaration = AllDeclarations().Find(d => InMemoryOperationContext.Same(d.Name, name));
			return declaration == null || declarations.Contains(declaration) ? declaration : declaration.CopyFor(declarations);
		}

		public IList<IPropertyBaseDeclaration> GetPropertyDeclarations()
		{
			return AllDeclarations().ToList<IPropertyBaseDeclaration>();
		}

		public IPropertyTabDeclaration GetPropertyTabDeclaration(string name)
		{
			return new PropertyView(declarations, name, null);
		}

		private List<PropertyDeclaration> AllDeclarations()
		{
			var baseType = BaseType as ObjectType;
			var all = baseType == null ? new List<PropertyDeclaration>() : baseType.AllDeclarations();
			foreach (var declaration in declarations)
			{
				all.RemoveAll(d => InMemoryOperationContext.Same(d.Name, declaration.Name));
				all.Add(declaration);
			}

			return all;
		}

		protected override XElement ToXml()
		{
			var element = Header("objectType");
			element.Add(
				PropertyDeclaration.Attr("defaultProperty", DefaultPropertyName), PropertyDeclaration.Attr("icon", IconName),
				interfaces.Select(i => new XElement("interface", new XAttribute("name", i))),
				declarations.Select(d => d.ToXml()),
				instances.Select(i => i.ToXml()));
			return element;
		}
	}

	internal class PropertyType : TypeObject, IPropertyType
	{
		private readonly List<PropertyTypeEnumDeclaration> enums = new List<PropertyTypeEnumDeclaration>();
		private readonly List<PropertyTypeRangeDeclaration> ranges = new List<PropertyTypeRangeDeclaration>();

		internal PropertyType(InMemoryOperationContext server, string fullName, string baseTypeName) : base(server, fullName, baseTypeName)
		{
		}

		public PropertyTypeEnum EnumType { get; set; }

		public ICollection<PropertyTypeEnumDeclaration> Enums
		{
			get { return enums; }
		}

		public ICollection<PropertyTypeRangeDeclaration> Ranges
		{
			get { return ranges; }
		}

		protected override XElement ToXml()
		{
			var element = Header("propertyType");
			element.Add(
				new XAttribute("enumType", EnumType),
				enums.Select(e => new XElement("enum", new XAttribute("name", e.Name), new XAttribute("value", e.Value))),
				ranges.Select(r => new XElement("range", PropertyDeclaration.Attr("min", r.Min), PropertyDeclaration.Attr("max", r.Max))));
			return element;
		}
	}

	/// <summary>A tab (group null) or a group of a type's own declarations; exists whether or not it holds any.</summary>
	internal class PropertyView : IPropertyTabDeclaration, IPropertyGroupDeclaration
	{
		private readonly List<PropertyDeclaration> declarations;
		private readonly string tab;
		private readonly string group;

		internal PropertyView(List<PropertyDeclaration> declarations, string tab, string group)
		{
			this.declarations = declarations;
			this.tab = tab;
			this.group = group;
		}

		public IPropertyGroupDeclaration GetPropertyGroupDeclaration(string name)
		{
			return new PropertyView(declarations, tab, name);
		}

		public IList<IPropertyBaseDeclaration> GetPropertyDeclarations()
		{
			return declarations
				.Where(d => InMemoryOperationContext.Same(d.TabName, tab) && (group == null || InMemoryOperationContext.Same(d.GroupName, group)))
				.ToList<IPropertyBaseDeclaration>();
		}
	}

	/// <summary>An instance declared on a type (or below another instance), with its own property values.</summary>
	public class DeclaredInstanceDeclaration : IDeclaredInstanceDeclaration
	{
		private readonly InMemoryOperationContext server;
		private readonly List<DeclaredInstanceDeclaration> children = new List<DeclaredInstanceDeclaration>();
		private readonly List<PropertyInstanceDeclaration> values = new List<PropertyInstanceDeclaration>();

		private DeclaredInstanceDeclaration(InMemoryOperationContext server, string typeName, string name, string description, long flags)
		{
			this.server = server;
			TypeName = typeName;
			Name = name;
			Description = description;
			Flags = flags;
		}

		public string Name { get; private set; }

		public string TypeName { get; private set; }

		public string Description { get; private set; }

		public long Flags { get; private set; }

		/// <summary>A copy of the list of instances declared below this one.</summary>
		public IList<IDeclaredInstanceDeclaration> DeclaredInstances
		{
			get { return children.ToList<IDeclaredInstanceDeclaration>(); }
		}

		/// <summary>Declares a child instance; a name already declared here throws InvalidOperationException unless <paramref name="replaceExisting"/>.</summary>
		public IDeclaredInstanceDeclaration CreateInstanceDeclaration(string typeFullName, string name, string description, long flags, bool replaceExisting)
		{
			return Add(children, server, typeFullName, name, description, flags, replaceExisting);
		}

		public void CreatePropertyInstanceDeclaration(string name, bool isNull, object value)
		{
			var own = values.Find(v => InMemoryOperationContext.Same(v.Name, name));
			if (own == null)
			{
				own = new PropertyInstanceDeclaration(name);
				values.Add(own);
			}

			own.Value = isNull ? null : value;
		}

		public IPropertyInstanceDeclaration GetPropertyInstanceDeclaration(string name)
		{
			var own = values.Find(v => InMemoryOperationContext.Same(v.Name, name));
			if (own != null)
			{
				return own;
			}

			var type = server.Find(TypeName) as ObjectType;
			var declaration = type == null ? null : type.GetPropertyDeclaration(name) as IPropertyDeclaration;
			if (declaration == null)
			{
				return null;
			}

			CreatePropertyInstanceDeclaration(declaration.Name, false, declaration.InitValue);
			return values[values.Count - 1];
		}

		internal static DeclaredInstanceDeclaration Add(List<DeclaredInstanceDeclaration> list, InMemoryOperationContext server, string typeName, string name, string description, long flags, bool replaceExisting)
		{
			var index = list.FindIndex(i => InMemoryOperationContext.Same(i.Name, name));
			if (index >= 0 && !replaceExisting)
			{
				throw new InvalidOperationException("An instance named '" + name + "' is already declared.");
			}

			var instance = new DeclaredInstanceDeclaration(server, typeName, name, description, flags);
			if (index >= 0)
			{
				list[index] = instance;
			}
			else
			{
				list.Add(instance);
			}

			return instance;
		}

		internal XElement ToXml()
		{
			return new XElement(
				"instance",
				PropertyDeclaration.Attr("name", Name), PropertyDeclaration.Attr("type", TypeName),
				PropertyDeclaration.Attr("description", Description), new XAttribute("flags", Flags),
				values.Select(v => new XElement("value", new XAttribute("name", v.Name), v.Value)),
				children.Select(c => c.ToXml()));
		}
	}

	internal class PropertyInstanceDeclaration : IPropertyInstanceDeclaration
	{
		internal PropertyInstanceDeclaration(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }

		public object Value { get; set; }
	}
}
