/*
 * Turns one Fpt into an object type under serverPath. If knownTypes already lists the type, Import
 * fetches it and strips its declared instances; otherwise it creates the type from
 * LonTypesFunctionalBlock and registers the name. It then writes the name, the description and
 * three profile properties. Next it declares one instance for each Nvt reference and then one for
 * each Cpt reference. Both loops share one name cache, and each tries to resolve the referenced
 * type name through a scoped catalog from DrfManager. An InvalidOperationException while declaring
 * an instance ends the import with false and a null importedType.
 */
using System;
using System.Collections.Generic;
using MELSALIO.WorkStation.Lon.LonTypesLibrary.Types;
using MELSALIO.WorkStation.Otm;
using MELSALIO.WorkStation.Otm.OperationContext;
using MELSALIO.WorkStation.Otm.OperationContext.Options;
using MELSALIO.WorkStation.Otm.Template;
using MELSALIO.WorkStation.IntegrationObjects.Simple.Communication;
using MELSALIO.WorkStation.Lon.LonTypesLibrary;

namespace MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter
{
    /// <summary>
    /// The name passed to the base is kept apart from FullOtmName, which always comes from the
    /// wrapped Fpt's TypeName.
    /// </summary>
    public class ImportableFpt : ImportableType
    {
        private readonly Fpt mFptPtr;

        public ImportableFpt(string name, Fpt fpt) : base(name)
        {
            mFptPtr = fpt;
        }

        /// <summary>
        /// A tilde anywhere in the Fpt's type name counts as removed.
        /// </summary>
        public override bool IsRemoved()
        {
            return FullOtmName.Contains("~");
        }

        public override string FullOtmName
        {
            get { return mFptPtr.TypeName; }
        }

        public IList<CptReference> CptReferences
        {
            get { return mFptPtr.CptReferences; }
        }

        public override bool Import(IOperationContext operationContext, KnownLonTypes knownTypes, out IInheritableType importedType, out string message, Path serverPath)
        {
            message = null;
            // This stays null on every false return; it is set only after both loops finish.
            importedType = null;
            string FullOtmName = this.FullOtmName;
            IObjectType objectType;

            if (knownTypes.IsTypeKnown(FullOtmName))
            {
                objectType = (IObjectType)operationContext.GetObject(DrfHelper.OtmFullNameToPath(FullOtmName, serverPath),
                    GetObjectOptions.None);
                // Existing instances are removed first so the loops below rebuild the instance set
                // from the current Fpt instead of adding to what an earlier import left.
                Clear(objectType);
            }
            else
            {
                objectType = operationContext.CreatePublicObjectType(serverPath, FullOtmName, LonTypeConstants.LonTypesFunctionalBlock);
                // Registering the name sends any later import that shares this knownTypes to the
                // fetch-and-clear branch above.
                knownTypes.AddType(FullOtmName);
            }

            // An empty Fpt name becomes "Noname", and an empty description then falls back to that
            // display name.
            objectType.DisplayName = mFptPtr.Name == string.Empty ? "Noname" : mFptPtr.Name;
            objectType.Description = mFptPtr.Description == "" ? objectType.DisplayName : mFptPtr.Description;

            SetProperty(objectType, "Key", mFptPtr.Key, string.Empty, "BASIC", "Profile");
            SetProperty(objectType, "DRFIndex", mFptPtr.Index, string.Empty, "BASIC", "Profile");
            // Flags are stored as the strings "1" and "0", as are the per-instance Mandatory,
            // Principal and Polled values below.
            SetProperty(objectType, "Inherited", mFptPtr.Inherited ? "1" : "0", string.Empty, "BASIC", "Profile");

            IList<NvtReference> referencedNvts = mFptPtr.NvtReferences;
            // Every Nvt reference is declared with this one reference type, fetched once before
            // the loop.
            IObjectType nvtType = (IObjectType)operationContext.GetObject(DrfHelper.OtmFullNameToPath(LonTypeConstants.LonTypesNVTReference, serverPath), GetObjectOptions.None);
            // One cache serves both loops, so an instance name must be unique across Nvt and Cpt
            // references together; only the key is read.
            Dictionary<string, string> nameCache = new Dictionary<string, string>();

            foreach (NvtReference refNvt in referencedNvts)
            {
                string name = refNvt.Name;
                // A repeated name is skipped and only noted in message, so the import can still
                // return true; a later duplicate or exception overwrites the note.
                if (nameCache.ContainsKey(name))
                    message = "Nvt double";
                else
                {
                    nameCache.Add(name, name);
                    IDeclaredInstanceDeclaration instanceDeclaration;
                    try
                    {
                        instanceDeclaration =
                            objectType.CreateInstanceDeclaration(nvtType, name, refNvt.Description, 5);
                    }
                    catch (InvalidOperationException e)
                    {
                        // Instances declared before the failure are left on objectType; only the
                        // return value and the message report it.
                        message = e.Message;
                        return false;
                    }
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Comment", false, refNvt.Description);
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Mandatory", false,refNvt.Mandatory ? "1" : "0");
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Principal", false, refNvt.Principal ? "1" : "0");
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Polled", false, refNvt.Polled ? "1" : "0");
                    // The invariant culture keeps the digits the same whatever the thread's
                    // culture.
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Member", false,refNvt.Member.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    Scope referencedScope = refNvt.ReferencedScope;
                    ProgramId fptProgramId = mFptPtr.Catalog.ProgramId;
                    // The Fpt catalog's program id is rescoped to the reference's scope before the
                    // catalog is fetched. If that catalog has no Nvt with the referenced id, only
                    // the Reference property is left out and the rest are still written.
                    ProgramId scopedProgramId = new ProgramId(DrfHelper.GetScopedProgramId(fptProgramId.ToString(), referencedScope));
                    Catalog catalog = LonTypesLibrary.Types.DrfManager.Instance.GetCatalog(scopedProgramId, referencedScope, true);
                    Nvt nvt = catalog.GetNvt(refNvt.ReferencedNvt);
                    if (nvt != null)
                    {
                        string typeName = nvt.TypeName;
                        instanceDeclaration.CreatePropertyInstanceDeclaration("Reference", false,typeName);
                    }
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Scope", false,((int)refNvt.ReferencedScope).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Input references get "0" and all others "1".
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Direction", false,refNvt.Input ? "0" : "1");
                    instanceDeclaration.CreatePropertyInstanceDeclaration("ServiceType", false,((int)refNvt.ServiceType).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            var referencedCpts = mFptPtr.CptReferences;
            // The same variable now holds the Cpt reference type, so every Cpt instance below is
            // declared with it.
            nvtType =
                (IObjectType)
                    operationContext.GetObject(DrfHelper.OtmFullNameToPath(LonTypeConstants.LonTypesCPTReference, serverPath), GetObjectOptions.None);

            foreach (CptReference refCpt in referencedCpts)
            {
                string name = refCpt.Name;

                // Because the cache already holds the Nvt names, a Cpt named like an earlier Nvt
                // is skipped with "Cpt double".
                if (nameCache.ContainsKey(name))
                    message = "Cpt double";
                else
                {
                    nameCache.Add(name, name);
                    IDeclaredInstanceDeclaration instanceDeclaration;
                    try
                    {
                        instanceDeclaration =
                            objectType.CreateInstanceDeclaration(nvtType, name, refCpt.Description, 5);
                    }
                    catch (InvalidOperationException e)
                    {
                        message = e.Message;
                        return false;
                    }
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Comment", false, refCpt.Description);
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Mandatory", false, refCpt.Mandatory ? "1" : "0");
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Member", false,refCpt.Member.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    Scope scope = refCpt.ReferencedScope;
                    ProgramId fblockProgramId = mFptPtr.Catalog.ProgramId;
                    ProgramId fptProgramId = new ProgramId(DrfHelper.GetScopedProgramId(fblockProgramId.ToString(), scope));
                    Catalog catalog = LonTypesLibrary.Types.DrfManager.Instance.GetCatalog(fptProgramId, scope, true);
                    // For a Cpt reference, the ReferencedNvt value is used as the Cpt id in the
                    // catalog lookup.
                    int cptId = refCpt.ReferencedNvt;
                    Cpt cpt = catalog.GetCpt(cptId);

                    if (cpt != null)
                    {
                        string typeName = cpt.TypeName;
                        instanceDeclaration.CreatePropertyInstanceDeclaration("Reference", false, typeName);
                    }
                    // Cpt instances carry no Principal, Polled, Direction or ServiceType
                    // properties, unlike the Nvt instances.
                    instanceDeclaration.CreatePropertyInstanceDeclaration("Scope", false,((int)refCpt.ReferencedScope).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            importedType = objectType;
            return true;
        }

        /// <summary>
        /// Removes the type's declared instances by name, walking the DeclaredInstances list.
        /// Import calls it before refilling an existing type.
        /// </summary>
        public static void Clear(IObjectType objectType)
        {
            IList<IDeclaredInstanceDeclaration> instances = objectType.DeclaredInstances;
            for (int i = 0; i < instances.Count; ++i)
            {
                objectType.RemoveDeclaredInstance(instances[i].Name);
            }
        }
    }
}
