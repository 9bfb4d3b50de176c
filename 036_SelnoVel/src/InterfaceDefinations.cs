/*
 * Declares the COM command structures and the service-provider interface used in exchanges with
 * the browser host.
 */
using System;
using System.Runtime.InteropServices;

namespace SelnoVel {
#pragma warning disable 1591
    
    /// <summary>
    /// Pack=1 with sequential layout fixes the field offsets; rgwz is the first character of a text
    /// buffer whose size is given by cwBuf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct OLECMDTEXT
    {
        public uint cmdtextf;
        public uint cwActual;
        public uint cwBuf;
        public char rgwz;
    }

    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct OLECMD
    {
        public uint cmdID;
        public uint cmdf;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
    public interface _IServiceProvider
    {
        void QueryService(ref Guid guid, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object Obj);
    }
}
