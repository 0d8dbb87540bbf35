// Stand-in for the workstation's object server: the operation context interfaces and the one
// in-memory server that implements them, seeded with the built-in types the importer derives from.
using System;
using System.Collections.Generic;
using System.Linq;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Otm.OperationContext.Options;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Otm.OperationContext.Options
{
	public enum GetChildrenOptions { None }

	public enum GetObjectOptions { None }
}

namespace MELSALIO.WorkStation.Otm.OperationContext
{
	public interface IReadOperationContext
	{
		/// <summary>The object at the path, or null.</summary>
		IClientObject GetObject(Path path);

		IClientObject GetObject(Path path, GetObjectOptions options);

		/// <summary>The children of the path that are T (those whose name starts with <paramref name="filter"/>, when given); empty where there are none.</summary>
		IList<T> GetChildren<T>(Path path, string filter);

		IList<T> GetChildren<T>(Path path, string filter, GetChildrenOptions options);

		ITemplate GetTemplate(Path serverPath);
	}

	public interface IWriteOperationContext
	{
		/// <summary>Makes the packages on the way and the type, replacing an object of that full name.</summary>
		IObjectType CreatePublicObjectType(Path serverPath, string fullName, string baseTypeName);

		IPropertyType CreatePublicPropertyType(Path serverPath, string fullName, string baseTypeName);

		void InheritVerbs(IObjectType objectType);
	}

	public interface IOperationContext : IReadOperationContext, IWriteOperationContext
	{
		Path DefaultServerPath { get; }
	}

	/// <summary>The stand-in server: every package and type in one list, names compared case-insensitively.</summary>
	public class InMemoryOperationContext : IOperationContext
	{
		private readonly List<ServerObject> objects = new List<ServerObject>();

		public InMemoryOperationContext()
		{
			DefaultServerPath = new Path("InMemoryServer");
			Seed();
		}

		public Path DefaultServerPath { get; private set; }

		public IClientObject GetObject(Path path)
		{
			return Find(path.DefinitionName);
		}

		public IClientObject GetObject(Path path, GetObjectOptions options)
		{
			return GetObject(path);
		}

		public IList<T> GetChildren<T>(Path path, string filter)
		{
			var parent = path.DefinitionName;
			return objects
				.Where(o => parent != null && Same(ParentName(o.FullName), parent))
				.Where(o => filter == null || o.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
				.OfType<T>()
				.ToList();
		}

		public IList<T> GetChildren<T>(Path path, string filter, GetChildrenOptions options)
		{
			return GetChildren<T>(path, filter);
		}

		public ITemplate GetTemplate(Path serverPath)
		{
			return new ServerTemplate(objects.OfType<TypeObject>().Select(t => t.FullName).ToList());
		}

		public IObjectType CreatePublicObjectType(Path serverPath, string fullName, string baseTypeName)
		{
			return Add(new ObjectType(this, fullName, baseTypeName));
		}

		public IPropertyType CreatePublicPropertyType(Path serverPath, string fullName, string baseTypeName)
		{
			return Add(new PropertyType(this, fullName, baseTypeName));
		}

		/// <summary>The stand-in keeps no verbs, so there is nothing to inherit.</summary>
		public void InheritVerbs(IObjectType objectType)
		{
		}

		internal static bool Same(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		internal ServerObject Find(string fullName)
		{
			return fullName == null ? null : objects.Find(o => Same(o.FullName, fullName));
		}

		internal Path PathOf(string fullName)
		{
			return DefaultServerPath
				.CreateNewChildPath("Definitions", PathTypeEnum.PT_CONTAINER)
				.CreateNewChildPath(fullName.Replace('.', '/'), PathTypeEnum.PT_PACKAGE);
		}

		/// <summary>Gives the object and everything below it the new full name.</summary>
		internal void Rename(ServerObject item, string newFullName)
		{
			var taken = Find(newFullName);
			if (taken != null && taken != item)
			{
				throw new InvalidOperationException("An object named '" + newFullName + "' already exists.");
			}

			var oldFullName = item.FullName;
			MakePackages(newFullName);
			foreach (var o in objects)
			{
				if (o == item || o.FullName.StartsWith(oldFullName + ".", StringComparison.OrdinalIgnoreCase))
				{
					o.FullName = newFullName + o.FullName.Substring(oldFullName.Length);
				}
			}
		}

		private static string ParentName(string fullName)
		{
			var dot = fullName.LastIndexOf('.');
			return dot < 0 ? string.Empty : fullName.Substring(0, dot);
		}

		private T Add<T>(T item) where T : ServerObject
		{
			objects.Remove(Find(item.FullName));
			MakePackages(item.FullName);
			objects.Add(item);
			return item;
		}

		private void MakePackages(string fullName)
		{
			for (var dot = fullName.IndexOf('.'); dot > 0; dot = fullName.IndexOf('.', dot + 1))
			{
				if (Find(fullName.Substring(0, dot)) == null)
				{
					objects.Add(new Package(this, fullName.Substring(0, dot)));
				}
			}
		}

		/// <summary>
		/// The built-ins in their plainest form: property types, the package lon.types.standard, and
		/// the object types the importer derives from, with the declarations it sets by name
		/// ("tab/group/name:type", type B = Boolean, S = String, I = SignedLong, F = File).
		/// </summary>
		private void Seed()
		{
			Add(new Package(this, "lon.types.standard"));
			var propertyTypes = "system.pt.String system.pt.Boolean system.pt.File lon.pt.nvt.Enumeration lon.pt.nvt.Reference "
				+ "lon.pt.nvt.Float lon.pt.nvt.DoubleFloat lon.pt.nvt.StrictDelta lon.pt.nvt.SignedChar lon.pt.nvt.UnsignedChar "
				+ "lon.pt.nvt.SignedShort lon.pt.nvt.UnsignedShort lon.pt.nvt.SignedLong lon.pt.nvt.UnsignedLong "
				+ "lon.pt.nvt.SignedQuad lon.pt.nvt.UnsignedQuad lon.pt.nvt.SignedBitfield lon.pt.nvt.UnsignedBitfield";
			foreach (var name in propertyTypes.Split(' '))
			{
				Add(new PropertyType(this, name, null));
			}

			const string Numeric = "BASIC/Type/NetworkDataType:I BASIC/Type/Size:I BASIC/Type/Offset:I BASIC/Scaling/A:I BASIC/Scaling/B:I BASIC/Scaling/C:I BASIC/Type/ByteOffset:I";
			const string Reference = "BASIC/Reference/Comment:S BASIC/Reference/Mandatory:B BASIC/Reference/Member:I BASIC/Reference/Reference:S BASIC/Reference/Scope:I";
			SeedType("lon.types.NVT", null, "NV/NVGENERAL/Obsolete:B BASIC/DRF/Index:I");
			SeedType("lon.types.CPT", "lon.types.NVT", "BASIC/Values/DefaultValue:S BASIC/Values/MinimumValue:S BASIC/Values/MaximumValue:S "
				+ "BASIC/CPTSettings/Inherited:B BASIC/DRF/ReferenceNvtName:S BASIC/DRF/ReferenceNvtType:S");
			SeedType("lon.types.FunctionalBlock", null, "BASIC/Profile/Key:I BASIC/Profile/DRFIndex:I BASIC/Profile/Inherited:B");
			SeedType("lon.types.NVTReference", null, Reference + " BASIC/Reference/Principal:B BASIC/Reference/Polled:B BASIC/Reference/Direction:I BASIC/Reference/ServiceType:I");
			SeedType("lon.types.CPTReference", null, Reference);
			SeedType("lon.types.Integer", null, Numeric);
			SeedType("lon.types.Float", null, Numeric);
			SeedType("lon.types.String", null, "BASIC/Type/NetworkDataType:I BASIC/Type/Size:I BASIC/Type/ByteOffset:I");
			SeedType("lon.types.Enumeration", null, "BASIC/Type/NetworkDataType:I BASIC/Type/Size:I BASIC/Type/ByteOffset:I");
			SeedType("lon.types.Structure", null, "BASIC/Type/ByteOffset:I");
			SeedType("lon.types.Union", null, "BASIC/Type/ByteOffset:I");
			SeedType("lon.types.Array", null, "BASIC/Type/ByteOffset:I");
			SeedType("lon.types.DrfFiles", null, "BASIC/Files/ENU:F BASIC/Files/TYP:F BASIC/Files/FPT:F BASIC/Files/FMT:F BASIC/Files/MAP:F");
		}

		private void SeedType(string fullName, string baseTypeName, string declarations)
		{
			var type = Add(new ObjectType(this, fullName, baseTypeName));
			foreach (var declaration in declarations.Split(' '))
			{
				var parts = declaration.Split('/', ':');
				var typeName = parts[3] == "B" ? "system.pt.Boolean" : parts[3] == "S" ? "system.pt.String" : parts[3] == "F" ? "system.pt.File" : "lon.pt.nvt.SignedLong";
				type.CreatePropertyDeclaration<ParameterPropertyDeclaration>(parts[0], parts[1], parts[2], typeName, false).DisplayName = parts[2];
			}
		}

		private class ServerTemplate : ITemplate
		{
			internal ServerTemplate(IList<string> names)
			{
				AllObjectNames = names;
			}

			public IEnumerable<string> AllObjectNames { get; private set; }
		}
	}
}
