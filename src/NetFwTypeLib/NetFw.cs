using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// Values that specify the scope of traffic that passes through Windows Firewall.
	/// </summary>
	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_SCOPE_")]
	public enum NET_FW_SCOPE_
	{
		/// <summary>
		/// All traffic passes through the firewall, including traffic from computers on either side of the firewall.
		/// </summary>
		NET_FW_SCOPE_ALL = 0,

		/// <summary>
		/// Traffic only from computers on the same subnet pass through the firewall.
		/// </summary>
		NET_FW_SCOPE_LOCAL_SUBNET = NET_FW_SCOPE_ALL + 1,

		/// <summary>
		/// Traffic only from the computers listed in the RemoteAddresses property pass through the firewall.
		/// </summary>
		NET_FW_SCOPE_CUSTOM = NET_FW_SCOPE_LOCAL_SUBNET + 1,

		/// <summary>
		/// ALL is 0, LOCAL_SUBNET is 1 and CUSTOM is 2. MAX is 3, an upper bound rather than a
		/// scope to assign.
		/// </summary>
		NET_FW_SCOPE_MAX = NET_FW_SCOPE_CUSTOM + 1,
	}

	/// <summary>
	/// Represents an application that is authorized to receive inbound traffic through the firewall and define the scope of traffic that passes through the firewall from this application. 
	/// </summary>
	[ComImport]
	[Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
	[TypeIdentifier]
	public interface INetFwAuthorizedApplication
	{
		/// <summary>
		/// Gets or sets the friendly name of the application. 
		/// </summary>
		string Name
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(1)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(1)]
			set;
		}

		/// <summary>
		/// Gets or sets the fully-qualified path to the executable file of the application. 
		/// </summary>
		string ProcessImageFileName
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(2)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(2)]
			set;
		}

		/// <summary>
		/// This reserves two vtable slots for members not declared here, so Scope lands on its true
		/// slot. Removing or resizing a gap shifts every member after it.
		/// </summary>
		void _VtblGap1_2();

		/// <summary>
		/// Gets or sets the scope of traffic that is allowed to pass through the firewall from this application.
		/// </summary>
		NET_FW_SCOPE_ Scope
		{
			[DispId(4)]
			get;
			[param: In]
			[DispId(4)]
			set;
		}

		void _VtblGap2_2();

		/// <summary>
		/// Gets or sets whether the firewall is allowed to receive inbound traffic from this application. 
		/// </summary>
		bool Enabled
		{
			[DispId(6)]
			get;
			[param: In]
			[DispId(6)]
			set;
		}
	}


	/// <summary>
	/// Represents a collection of AuthorizedApplication objects. 
	/// </summary>
	[ComImport]
	[Guid("644EFD52-CCF9-486C-97A2-39F352570B30")]
	[TypeIdentifier]
	public interface INetFwAuthorizedApplications : System.Collections.IEnumerable
	{
		/// <summary>
		/// One slot is skipped before Add, and another before GetEnumerator. This keeps early-bound
		/// calls aligned with the native vtable.
		/// </summary>
		void _VtblGap1_1();

		/// <summary>
		/// Adds an AuthorizedApplication object to the AuthorizedApplications collection.
		/// </summary>
		[DispId(2)]
		void Add([In][MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);

		/// <summary>
		/// Removes an AuthorizedApplication object from the AuthorizedApplications collection. 
		/// </summary>
        [DispId(3)]
        void Remove([In][MarshalAs(UnmanagedType.BStr)] string imageFileName);

        void _VtblGap2_1();

        /// <summary>
        /// DispId -4 is DISPID_NEWENUM. The custom marshaler turns the returned IEnumVARIANT into
        /// an IEnumerator, so foreach works over the collection.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
	}


	/// <summary>
	/// Used to access the Windows Firewall policy.
	/// </summary>
	[ComImport]
	[Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	[TypeIdentifier]
	public interface INetFwMgr
	{
		/// <summary>
		/// Gets the local firewall policy.
		/// </summary>
		INetFwPolicy LocalPolicy
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			[DispId(1)]
			get;
		}
	}


	/// <summary>
	/// Represents the Windows Firewall settings that can be configured by the system administrator. This interface is the top-level interface in the Windows firewall object model. 
	/// </summary>
	[ComImport]
	[Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
	[TypeIdentifier]
	public interface INetFwPolicy
	{
		/// <summary>
		/// Gets an INetFwProfile interface that represents the firewall profile for the local computer.
		/// </summary>
		INetFwProfile CurrentProfile
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			[DispId(1)]
			get;
		}
	}


	/// <summary>
	/// Represents the Windows Firewall profile for the local computer. 
	/// </summary>
	[ComImport]
	[Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
	[TypeIdentifier]
	public interface INetFwProfile
	{
        /// <summary>
        /// Thirteen slots come before AuthorizedApplications in the COM vtable. The count must
        /// match exactly, or the getter calls the wrong method.
        /// </summary>
        void _VtblGap1_13();

        /// <summary>
        /// Gets the collection of authorized applications for the firewall.
        /// </summary>
        INetFwAuthorizedApplications AuthorizedApplications
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(10)]
            get;
        }
	}
}
