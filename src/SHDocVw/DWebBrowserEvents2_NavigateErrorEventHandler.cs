using System;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_NavigateErrorEventHandler")]
	public delegate void DWebBrowserEvents2_NavigateErrorEventHandler([In] [MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object URL, [In] ref object Frame, [In] ref object StatusCode, [In] [Out] ref bool Cancel);
}
