using System;
using System.Runtime.InteropServices;

namespace UIRobotCore
{
    /// <summary>COM IServiceProvider, not System.IServiceProvider.</summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServiceProvider
    {
        void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    /// <summary>
    /// COM IDispatch. The callers learn that a script name is unknown from the exception that
    /// GetIDsOfNames throws, so its HRESULT is not preserved; the int it returns is 0 (S_OK).
    /// </summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDispatch
    {
        int GetTypeInfoCount();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetTypeInfo(int iTInfo, int lcid);
        int GetIDsOfNames(ref Guid riid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] rgszNames, int cNames, int lcid, [MarshalAs(UnmanagedType.LPArray)] int[] rgDispId);
    }

    /// <summary>COM IDispatchEx: the four IDispatch methods first, then GetDispID.</summary>
    [ComImport, Guid("A6EF9860-C720-11D0-9337-00A0C90DCAA9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDispatchEx
    {
        int GetTypeInfoCount();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetTypeInfo(int iTInfo, int lcid);
        void GetIDsOfNames(ref Guid riid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] rgszNames, int cNames, int lcid, [MarshalAs(UnmanagedType.LPArray)] int[] rgDispId);
        void Invoke(int dispIdMember, ref Guid riid, int lcid, ushort wFlags, IntPtr pDispParams, IntPtr pVarResult, IntPtr pExcepInfo, IntPtr puArgErr);
        void GetDispID([MarshalAs(UnmanagedType.BStr)] string bstrName, int grfdex, out int pid);
    }
}
