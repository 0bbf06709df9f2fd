/*
 * COM import of the standard IServiceProvider interface, which looks up a service by GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace Elvidor.OnlineStore
{
    [ComImport]
    [Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IServiceProvider
    {
        /// <summary>
        /// The result is marshaled as IUnknown, so callers cast the returned object to the
        /// interface they asked for.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryService(ref Guid guidService, ref Guid riid);
    }
}
