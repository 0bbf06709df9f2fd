using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// "Microsoft HTML Object Library"（mshtml.tlb）的IHTMLElement；只有程序调用的成员。
	/// </summary>
	[TypeIdentifier]
	[Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IHTMLElement
	{
		[DispId(-2147417111)]
		string className { [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(-2147417110)]
		string id { [return: MarshalAs(UnmanagedType.BStr)] get; }
	}
}
