using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// onclick (DISPID -600) of the source interface HTMLDocumentEvents2 ({3050F613-98B5-11CF-BB82-00AA00BDCE0B})
	/// of the "Microsoft HTML Object Library" (mshtml.tlb).
	/// </summary>
	[TypeIdentifier("3050F1C5-98B5-11CF-BB82-00AA00BDCE0B", "mshtml.HTMLDocumentEvents2_onclickEventHandler")]
	public delegate bool HTMLDocumentEvents2_onclickEventHandler([In] [MarshalAs(UnmanagedType.Interface)] IHTMLEventObj pEvtObj);
}
