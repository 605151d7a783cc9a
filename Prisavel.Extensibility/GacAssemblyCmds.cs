/*
 * Managed declarations for the .NET Framework's Fusion assembly-cache API: a P/Invoke entry point
 * that opens an enumerator over a cache, COM interfaces for the enumerator, the per-assembly name
 * object and the application context, and the flag enums passed to them. GacAssemblyProvider calls
 * CreateAssemblyEnum and then pulls IGacAssemblyName objects one at a time from the enumerator,
 * and GacAssemblyDetail asks each one for its display name. COM binds these interfaces by IID and
 * vtable slot, so member order and signatures must match the native layout exactly.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
namespace Prisavel.Extensibility
{
    /// <summary>
    /// Bits passed as dwDisplayFlags to IGacAssemblyName.GetDisplayName to choose which parts
    /// follow the simple name; ALL combines every listed bit, and GacAssemblyDetail relies on that.
    /// </summary>
    [Flags]
    internal enum GacAssemblyNameDisplayFlags
    {
        VERSION = 0x001,
        CULTURE = 0x002,
        PUBLIC_KEY_TOKEN = 0x004,
        PROCESSORARCHITECTURE = 0x020,
        RETARGETABLE = 0x080,
        ALL = VERSION |
            CULTURE |
            PUBLIC_KEY_TOKEN |
            PROCESSORARCHITECTURE |
            RETARGETABLE
    }

    /// <summary>
    /// Selects the cache that CreateAssemblyEnum walks; GacAssemblyProvider passes only GAC.
    /// </summary>
    [Flags]
    internal enum GacAssemblyCacheFlags
    {
        NGenCache = 0x1,
        GAC = 0x2,
        DownloadCache = 0x4
    }

    internal static class GacCmds
    {
        /// <summary>
        /// Returns the HRESULT as a plain int, so callers must check it themselves, as
        /// GacAssemblyProvider.HandleCom does.
        /// </summary>
        [DllImport("Fusion.dll", CharSet = CharSet.Auto)]
        internal static extern int CreateAssemblyEnum(
            out
                IGacAssemblyEnumerator ppEnum,
            IGacApplicationContext pAppCtx,
            IGacAssemblyName pName,
            uint dwFlags,
            int pvReserved
        );
    }

    /// <summary>
    /// Declared without PreserveSig, so the interop layer turns a failing HRESULT from any of these
    /// methods into an exception.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    SuppressUnmanagedCodeSecurity,
    Guid("7C23FF90-33AF-11D3-95DA-00A024A85B51")]
    public interface IGacApplicationContext
    {
        void SetContextNameObject(IGacAssemblyName pName);
        void GetContextNameObject(out IGacAssemblyName ppName);
        void Set([MarshalAs(UnmanagedType.LPWStr)]string szName,
          int pvValue,
          uint cbValue,
          uint dwFlags);
        void Get([MarshalAs(UnmanagedType.LPWStr)]string szName, out int pvValue, ref uint pcbValue, uint dwFlags);
        void GetDynamicDirectory(out int wzDynamicDir, ref uint pdwSize);

    }
    /// <summary>
    /// Enumerates the assemblies of an assembly cache.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    SuppressUnmanagedCodeSecurity,
    Guid("21B8916C-F28E-11D2-A473-00C04F8EF448")]
    public interface IGacAssemblyEnumerator
    {
        /// <summary>
        /// PreserveSig keeps the raw HRESULT as the int result instead of throwing; 0 means an
        /// assembly was returned through the out parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetNextAssembly(
            out
                IGacApplicationContext ppAppCtx,
            out
                IGacAssemblyName ppName,
            uint dwFlags
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Clone(
            out
                IGacAssemblyEnumerator ppEnum
        );
    };



    /// <summary>
    /// Members stay in this exact order because COM dispatches by vtable slot; reordering or
    /// removing one would call the wrong native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    SuppressUnmanagedCodeSecurity,
    Guid("CD193BC0-B4BC-11D2-9833-00C04FC31D2E")]
    public interface IGacAssemblyName
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetProperty(
            uint PropertyId,
            IntPtr pvProperty,
            uint cbProperty
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetProperty(
            uint PropertyId,
            IntPtr pvProperty,
            ref uint pcbProperty
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Finalize();

        /// <summary>
        /// Called first with a null buffer to learn the required length in characters, then again
        /// with a buffer of that size, as GacAssemblyDetail.GetDisplayName does.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDisplayName(
            IntPtr szDisplayName,
            ref uint pccDisplayName,
            uint dwDisplayFlags
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int BindToObject(
            object refIID,
            object pAsmBindSink,
            IGacApplicationContext pApplicationContext,
            [MarshalAs(UnmanagedType.LPWStr)]
                string szCodeBase,
            long llFlags,
            int pvReserved,
            uint cbReserved,
            out int ppv
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetName(
            ref uint lpcwBuffer,
            [Out][MarshalAs(UnmanagedType.LPWStr)]
                StringBuilder pwzName
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetVersion(
            out
                uint pdwVersionHi,
            out
                uint pdwVersionLow
        );

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsEqual(
            IGacAssemblyName pName,
            uint dwCmpFlags);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Clone(out IGacAssemblyName pName);
    }
}
