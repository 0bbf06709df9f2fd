/*
 * Declares browser ready states and a dispatch-based COM interface exposing only the browser
 * members used here: stopping, document access, ready state and silent mode.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace SHDocVw
{
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.tagREADYSTATE")]
	public enum tagREADYSTATE
	{
		READYSTATE_UNINITIALIZED,
		READYSTATE_LOADING,
		READYSTATE_LOADED,
		READYSTATE_INTERACTIVE,
		/// <summary>
		/// The values run from 0 to 4 in order. The explicit 4 matches the position it would get
		/// anyway.
		/// </summary>
		READYSTATE_COMPLETE = 4,
	}
	#region Interface
	[TypeIdentifier]
	[DefaultMember("Name")]
	[Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface IWebBrowser2 : IWebBrowserApp, IWebBrowser
	{
		/// <summary>
		/// Calls go through IDispatch, so each DispId must match the browser's dispatch id. The
		/// member order here does not matter.
		/// </summary>
		[DispId(106)]
		void Stop();

		[return: MarshalAs(UnmanagedType.IDispatch)]
		[DispId(203)]
		object Document { get; }

		[DispId(-525)]
		tagREADYSTATE ReadyState { get; }

		/// <summary>
		/// The setter repeats DispId 551, so reads and writes reach the same dispatch property.
		/// </summary>
		[DispId(551)]
		bool Silent { get; [param: In] [DispId(551)] set; }
	}
	#endregion
}
