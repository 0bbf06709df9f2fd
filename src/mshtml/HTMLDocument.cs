using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// "Microsoft HTML Object Library"（mshtml.tlb）的HTMLDocument（文档coclass的默认调度接口DispHTMLDocument）；
	/// 其事件经HTMLDocumentEvents2获得。
	/// </summary>
	[TypeIdentifier]
	[Guid("3050F55F-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface HTMLDocument
	{
	}
}
