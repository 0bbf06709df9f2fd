using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// IHTMLDocument2 of the "Microsoft HTML Object Library" (mshtml.tlb); only the members the program calls,
	/// reached through IDispatch by their DISPIDs.
	/// </summary>
	[TypeIdentifier]
	[Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IHTMLDocument2
	{
		[DispId(1034)]
		IHTMLWindow2 parentWindow { [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
