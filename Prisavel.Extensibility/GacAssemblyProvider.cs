/*
 * Assembly provider that lists the assemblies in the global assembly cache through the Fusion COM
 * enumerator, describes each with GacAssemblyDetail, and loads one by its full display name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace Prisavel.Extensibility
{
    public class GacAssemblyProvider : AssemblyProviderBase
    {
        public override List<AssemblyDescription> GetAssembliesToQuery()
        {
            IGacAssemblyEnumerator enumerator = null;
            List<AssemblyDescription> asmList =
                new List<AssemblyDescription>();
            IGacApplicationContext applicationContext = null;
            IGacAssemblyName assemblyName = null;
            // A negative HRESULT from opening the enumerator throws before the loop uses it.
            HandleCom(GacCmds.CreateAssemblyEnum(
                out enumerator, null, null, (uint)GacAssemblyCacheFlags.GAC, 0));
            // Any result other than 0 ends the loop; the application context returned with each
            // name is not used.
            while (enumerator.GetNextAssembly(
                out applicationContext, out assemblyName, 0) == 0)
            {
                AssemblyDescription asm = new AssemblyDescription();
                GacAssemblyDetail detail = new GacAssemblyDetail(assemblyName);
                asm.FullName = detail.FullName;
                asm.Version = detail.Version;
                asm.Name = detail.Name;
                asmList.Add(asm);
            }

            return asmList;
        }

        public override System.Reflection.Assembly LoadAssembly(
            AssemblyDescription asmDesc,
            System.AppDomain appDomain)
        {
            // Loads by the stored full name, so AssemblyDescription.FullName must be set.
            return appDomain.Load(asmDesc.FullName);
        }

        /// <summary>
        /// A negative HRESULT has the failure bit set; success codes, including positive ones, pass
        /// through without effect.
        /// </summary>
        private static void HandleCom(int hResult)
        {
            if (hResult < 0)
            {
                Marshal.ThrowExceptionForHR(hResult);
            }
        }
    }
}
