using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// "Microsoft HTML Object Library"（mshtml.tlb）的事件源接口HTMLDocumentEvents2
	/// （{3050F613-98B5-11CF-BB82-00AA00BDCE0B}）的onclick（DISPID -600）。
	/// </summary>
	[TypeIdentifier("3050F1C5-98B5-11CF-BB82-00AA00BDCE0B", "mshtml.HTMLDocumentEvents2_onclickEventHandler")]
	public delegate bool HTMLDocumentEvents2_onclickEventHandler([In] [MarshalAs(UnmanagedType.Interface)] IHTMLEventObj pEvtObj);
}
