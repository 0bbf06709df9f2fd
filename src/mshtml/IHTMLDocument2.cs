using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// "Microsoft HTML Object Library"（mshtml.tlb）的IHTMLDocument2；只有程序调用的成员，
	/// 经IDispatch按DISPID调用。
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
