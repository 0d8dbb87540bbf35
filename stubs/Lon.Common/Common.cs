// Stand-in for the workstation's object server: progress reporting, a small set collection and
// type id helpers (canonical XML, hash, rename) of the LON common library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Linq;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.Template;

namespace MELSALIO.WorkStation.Lon.Common
{
	/// <summary>What the host gives a long operation to report to and to ask for cancelling.</summary>
	public interface IProgressOperation
	{
		bool Canceling { get; }

		void ReportProgress(int percentage, string message);

		void ReportProgressError(int percentage, string name, string message, bool isError, bool stop);

		void ReportProgressError(int percentage, string message, string details);
	}

	/// <summary>Items in the order added, each at most once.</summary>
	public class Set<T> : IEnumerable<T>
	{
		private readonly List<T> items = new List<T>();

		public void Add(T item)
		{
			if (!items.Contains(item))
			{
				items.Add(item);
			}
		}

		public void AddRange(IEnumerable<T> range)
		{
			foreach (var item in range)
			{
				Add(item);
			}
		}

		public bool Contains(T item)
		{
			return items.Contains(item);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public static class TypeId
	{
		/// <summary>Fills <paramref name="hash"/> with the first bytes of the SHA-256 digest of <paramref name="data"/>.</summary>
		public static void CalculateHash(byte[] data, byte[] hash)
		{
			var digest = SHA256.HashData(data);
			Array.Copy(digest, hash, Math.Min(digest.Length, hash.Length));
		}

		/// <summary>The same XML without insignificant whitespace and without declaration.</summary>
		public static string GetCanonicalXml(string xml)
		{
			return XDocument.Parse(xml).Root.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>Moves the object (and what lies below it) to <paramref name="newFullName"/>; throws InvalidOperationException if that name is taken.</summary>
		public static void RenameType(IOperationContext context, IPackageObject typeObject, string newFullName)
		{
			((InMemoryOperationContext)context).Rename((ServerObject)typeObject, newFullName);
		}
	}
}
