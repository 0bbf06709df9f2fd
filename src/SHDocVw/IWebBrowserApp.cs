using System;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// "Microsoft Internet Controls"的IWebBrowserApp；其IID也是服务标识SID_SWebBrowserApp。
	/// </summary>
	[TypeIdentifier]
	[Guid("0002DF05-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IWebBrowserApp : IWebBrowser
	{
	}
}
