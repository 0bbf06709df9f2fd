using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// "Microsoft HTML Object Library"（mshtml.tlb）的IHTMLEventObj；只有程序调用的成员。
	/// </summary>
	[TypeIdentifier]
	[Guid("3050F32D-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IHTMLEventObj
	{
		[DispId(1001)]
		IHTMLElement srcElement { [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
