/*
 * Builds an Fpt and its network variable and configuration property references from one entry of a
 * parsed DRF file. FptFromLdrf returns null for entries whose name ends with "~". Otherwise it
 * resolves the header name and description through DrfHelper.GetResource, falling back to the
 * entry name. It then reads the variable members and the property members. Both are numbered 1
 * through mandatory plus optional count. Each reference gets the catalog and is added to the Fpt.
 * The Fpt and each reference are handed back as the result of Clone.
 */
using System;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Factories
{
	using LonTypesLibrary;
	using TypesImporter;
	using LonTypesLibrary.Types;
	using DrfWrapper;

	public static class FptFactory
	{
		/// <summary>
		/// Bit masks tested against each member's flags value in ReadFptnv.
		/// </summary>
		private const int FptnvDirInput = 0x80;
		private const int FptnvPolled = 0x40;
		private const int FptnvServAck = 0x20;
		private const int FptnvServUnackr = 0x10;
		private const int FptnvServUnack = 0x08;

		public static Fpt FptFromLdrf(Catalog catalog,
			FunctionalProfileFileParser drfFileParser, ushort index, ProgramId progId, ushort scope)
		{
			var drfFptParser = drfFileParser.GetFPT(index);

			var name = drfFptParser.name;

			// Callers must handle the null returned for an entry marked with "~".
			if (FptIsRemoved(name))
				return null;

			var headerName = DrfHelper.GetResource(progId, scope,
			                                       drfFptParser.nameIndex, (ushort) drfFptParser.nameScope);
			var description = DrfHelper.GetResource (progId, scope,
			                                         drfFptParser.commentIndex, (ushort) drfFptParser.commentScope);
			// The fallbacks chain: an empty header name becomes the entry name, and an empty
			// description then takes the header name.
			if (string.IsNullOrEmpty(headerName))
				headerName = name;

			if (string.IsNullOrEmpty(description))
				description = headerName;

			var key = drfFptParser.key;

			var fpt = new Fpt(catalog, index, name, headerName, description, key) {Inherited = drfFptParser.inherited};

			var count = drfFptParser.mandatoryNVTs + drfFptParser.optionalNVTs;
			// Members are numbered from 1, and a member is principal only when its number equals
			// principalNV.
			for (var i = 1; i <= count; i++)
			{
				var nvtRef = ReadFptnv(drfFptParser, (ushort)i, progId, scope, fpt, (drfFptParser.principalNV == i));
				nvtRef.Catalog = catalog;
				fpt.AddNvtReference(nvtRef);
			}

			count = drfFptParser.mandatoryCPTs + drfFptParser.optionalCPTs;
			for (var i = 1; i <= count; i++)
			{
				// Property references are never marked principal.
				var cptRef = ReadFptcp(drfFptParser, (ushort) i, progId, scope, fpt, false);
				cptRef.Catalog = catalog;
				fpt.AddCptReference(cptRef);
			}

			return (Fpt) fpt.Clone();
		}

		private static NvtReference ReadFptnv(FPTParser fptParser, ushort nvtIndex, ProgramId progId, ushort scope, Fpt fpt, bool isPrincipal)
		{
			var fptnvParser = fptParser.GetFPTNV(nvtIndex);

			var name = fptnvParser.name;

			var description = DrfHelper.GetResource (progId, scope,
			                                         fptnvParser.descIndex, (ushort) fptnvParser.descScope);

			var serviceType = ServiceType.Undefined;

			// The checks run in order, so when several service bits are set the later one wins:
			// Unacknowledged over Repeated over Acknowledged. With none set, the type stays
			// Undefined.
			if ((fptnvParser.flags & FptnvServAck) != 0)
				serviceType = ServiceType.Acknowledged;
			if ((fptnvParser.flags & FptnvServUnackr) != 0)
				serviceType = ServiceType.Repeated;
			if ((fptnvParser.flags & FptnvServUnack) != 0)
				serviceType = ServiceType.Unacknowledged;

			// Input is true when bit 0x80 is set, and Polled when bit 0x40 is set.
			var options = new NvtRefOptions {
				Fpt = fpt,
				Principal = isPrincipal,
				Mandatory = fptnvParser.mandatory,
				Input = !(0 == (fptnvParser.flags & FptnvDirInput)),
				Polled = !(0 == (fptnvParser.flags & FptnvPolled)),
				ServiceType = serviceType,
				ReferencedNvt = (int) fptnvParser.nvtRefIndex,
				ReferencedScope = (Scope) (int) fptnvParser.nvtRefScope,
                Member = (int) fptnvParser.memNumber
			};

			var nvtRef = new NvtReference(nvtIndex, name, description, options);
			return (NvtReference) nvtRef.Clone();
		}

		private static CptReference ReadFptcp(FPTParser fptParser, ushort cptIndex, ProgramId progId, ushort scope, Fpt fpt, bool isPrincipal)
		{
			var drfFptcpParser = fptParser.GetFPTCP(cptIndex);

			var name = drfFptcpParser.name;

			var description = DrfHelper.GetResource(progId, scope,
			                                        drfFptcpParser.descIndex, (ushort) drfFptcpParser.descScope);

			// Unlike variable references, no direction, polling or service type is set for
			// property references.
			var options = new NvtRefOptions {
				Fpt = fpt,
				Principal = isPrincipal,
				Mandatory = drfFptcpParser.mandatory,
				ReferencedNvt = (int) drfFptcpParser.cptRefIndex,
				ReferencedScope = (Scope) (int) drfFptcpParser.cptRefScope,
                Member = (int) drfFptcpParser.memNumber
			};

			var cptRef = new CptReference(cptIndex, name, description, options);
			return (CptReference) cptRef.Clone();
		}

		private static bool FptIsRemoved(string name)
		{
			return name.EndsWith("~", StringComparison.OrdinalIgnoreCase);
		}
	}
}
