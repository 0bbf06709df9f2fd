using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// "Microsoft HTML Object Library"（mshtml.tlb）的IHTMLWindow2；只有程序调用的成员。
	/// </summary>
	[TypeIdentifier]
	[Guid("332C4427-26CB-11D0-B483-00C04FD90119")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IHTMLWindow2
	{
		[DispId(1158)]
		void focus();

		[DispId(1165)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object execScript([In, MarshalAs(UnmanagedType.BStr)] string code, [In, MarshalAs(UnmanagedType.BStr)] string language);
	}
}
