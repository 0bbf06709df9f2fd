using System;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// IWebBrowser of "Microsoft Internet Controls" (ieframe.dll). A COM interop interface does not inherit the slots of
	/// its bases, so the members used are declared on IWebBrowser2 and reached through IDispatch by their DISPIDs.
	/// </summary>
	[TypeIdentifier]
	[Guid("EAB22AC1-30C1-11CF-A7EB-0000C05BAE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IWebBrowser
	{
	}
}
