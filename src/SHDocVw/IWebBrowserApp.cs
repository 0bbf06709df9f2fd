using System;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// IWebBrowserApp of "Microsoft Internet Controls"; its IID is also the service id SID_SWebBrowserApp.
	/// </summary>
	[TypeIdentifier]
	[Guid("0002DF05-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IWebBrowserApp : IWebBrowser
	{
	}
}
