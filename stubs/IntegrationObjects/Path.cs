// Stand-in for the workstation's object server: the path to an object on the server
// (root, then "Definitions", then one segment per part of the object's dotted full name).
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELSALIO.WorkStation.IntegrationObjects.Simple.Communication
{
	public enum PathTypeEnum
	{
		PT_CONTAINER,
		PT_PACKAGE
	}

	public class Path
	{
		private readonly string root;
		private readonly List<KeyValuePair<string, PathTypeEnum>> segments;

		public Path(string serverName) : this(serverName, new List<KeyValuePair<string, PathTypeEnum>>())
		{
		}

		private Path(string root, List<KeyValuePair<string, PathTypeEnum>> segments)
		{
			this.root = root;
			this.segments = segments;
		}

		/// <summary>The server root alone.</summary>
		public Path ServerPath
		{
			get { return new Path(root); }
		}

		/// <summary>Appends <paramref name="name"/>; a '/' in it adds several segments of that kind.</summary>
		public Path CreateNewChildPath(string name, PathTypeEnum type)
		{
			var list = new List<KeyValuePair<string, PathTypeEnum>>(segments);
			foreach (var part in name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				list.Add(new KeyValuePair<string, PathTypeEnum>(part, type));
			}

			return new Path(root, list);
		}

		/// <summary>The dotted full name of the object under "Definitions" ("" for Definitions itself), or null.</summary>
		internal string DefinitionName
		{
			get
			{
				if (segments.Count == 0 || !segments[0].Key.Equals("Definitions", StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}

				return string.Join(".", segments.Skip(1).Select(s => s.Key));
			}
		}
	}
}
