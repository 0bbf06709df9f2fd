using System;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// "Microsoft Internet Controls"（ieframe.dll）的IWebBrowser。COM互操作接口不继承基接口的槽位，
	/// 所以用到的成员声明在IWebBrowser2上，经IDispatch按DISPID调用。
	/// </summary>
	[TypeIdentifier]
	[Guid("EAB22AC1-30C1-11CF-A7EB-0000C05BAE0B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IWebBrowser
	{
	}
}
