using System;
using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// HTMLDocument (the document coclass's default dispinterface DispHTMLDocument) of the "Microsoft HTML Object
	/// Library" (mshtml.tlb); its events are reached through HTMLDocumentEvents2.
	/// </summary>
	[TypeIdentifier]
	[Guid("3050F55F-98B5-11CF-BB82-00AA00BDCE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface HTMLDocument
	{
	}
}
