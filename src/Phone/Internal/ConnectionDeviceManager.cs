/*
 * Keeps a lock-guarded list of phone connection devices seen over ADB, ODB and Wi-Fi, keyed by
 * serial and device state. The Append and Remove methods change the list under the lock, then
 * raise DeviceArrived, DeviceRemoted or DeviceStateChanged and log through
 * ConnectionManager.Logger after the lock is released. The Get methods pick from the same list by
 * connection state, so callers see whatever the latest Append/Remove left in it. ADB entries match
 * on either AdbOnline or AdbAuthRequest, so one serial has at most one ADB entry here, but it may
 * also appear once as ODB and once as Wi-Fi.
 */
using System;
using System.Collections.Generic;
using Elvidor.Statis;
namespace Elvidor.Phone.Internal
{
	public class ConnectionDeviceManager
	{
		public event Action<ConnectionDeviceAbstract> DeviceArrived;
		public event Action<ConnectionDeviceAbstract> DeviceRemoted;
		public event Action<ConnectionDeviceAbstract> DeviceStateChanged;
		/// <summary>
		/// Holds ConnectionDeviceAbstract entries in insertion order; every read and write of it is
		/// done inside lock (this).
		/// </summary>
		private List<ConnectionDeviceAbstract> _cachedDeviceList;
		/// <summary>
		/// Owning manager; its Logger is used by every append and remove path that changes the
		/// list, so it must be non-null before those run.
		/// </summary>
		public ConnectionManager ConnectionManager
		{
			get;
			private set;
		}
		private void ManualDisconnectWifi()
		{
		}
		public void AppendForAdbOnline(string serial)
		{
			AdbConnectionDevice adbConnectionDevice = null;
			AdbConnectionDevice adbConnectionDevice2 = null;
			ConnectionDeviceAbstract connectionDeviceAbstract;
			lock (this)
			{
				// Matches either ADB state, so a serial already waiting for authorization is found
				// here instead of being added a second time.
				connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => (it.DeviceState == ConnDeviceState.AdbOnline || it.DeviceState == ConnDeviceState.AdbAuthRequest) && it.Serial == serial);
				// Three outcomes: no entry adds a new online device and raises DeviceArrived; an
				// AdbAuthRequest entry is switched to online and raises DeviceStateChanged; an
				// AdbOnline entry causes nothing at all.
				if (connectionDeviceAbstract == null)
				{
					adbConnectionDevice = new AdbConnectionDevice(this, ConnDeviceState.AdbOnline, serial);
					this._cachedDeviceList.Add(adbConnectionDevice);
				}
				else if (connectionDeviceAbstract.DeviceState == ConnDeviceState.AdbAuthRequest)
				{
					// The cast relies on ADB-state entries being AdbConnectionDevice instances, as
					// every one this class adds is.
					adbConnectionDevice2 = (AdbConnectionDevice)connectionDeviceAbstract;
					adbConnectionDevice2.ChangeFromAuthRequestToOnline();
				}
			}
			// Events and logging run after the lock is released, so handlers that call back into
			// this manager do not run while the list is held.
			if (adbConnectionDevice != null)
			{
				this.ManualDisconnectWifi();
				// Same call as in the ODB online path, made with this device's serial on both the
				// add and the state-change branches.
				ModuleInterface.Action(10008, 1, 0, "LANBETEC", serial);
				this.RaiseDeviceAppend(adbConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Append a adb device(online),Serial:" + serial);
				return;
			}
			if (adbConnectionDevice2 != null)
			{
				this.ManualDisconnectWifi();
				ModuleInterface.Action(10008, 1, 0, "LANBETEC", serial);
				this.RaiseDeviceStateChanged(adbConnectionDevice2);
				this.ConnectionManager.Logger.Info("ConnectionManager, Changed a adb device(online),Serial:" + serial);
			}
		}
		public void AppendForAdbAuthRequest(string serial)
		{
			AdbConnectionDevice adbConnectionDevice = null;
			ConnectionDeviceAbstract connectionDeviceAbstract;
			lock (this)
			{
				connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => (it.DeviceState == ConnDeviceState.AdbOnline || it.DeviceState == ConnDeviceState.AdbAuthRequest) && it.Serial == serial);
				// An existing entry in either ADB state blocks the add, so a device already online
				// is never put back to AdbAuthRequest by this call.
				if (connectionDeviceAbstract == null)
				{
					adbConnectionDevice = new AdbConnectionDevice(this, ConnDeviceState.AdbAuthRequest, serial);
					this._cachedDeviceList.Add(adbConnectionDevice);
				}
			}
			if (adbConnectionDevice != null)
			{
				this.RaiseDeviceAppend(adbConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Append a adb device(authRequest),Serial:" + serial);
			}
		}
		public void RemoveForAdbOffline(string serial)
		{
			AdbConnectionDevice adbConnectionDevice = null;
			ConnectionDeviceAbstract connectionDeviceAbstract;
			lock (this)
			{
				// Removes the single ADB entry whether it is online or still waiting for
				// authorization; an unknown serial raises nothing.
				connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => (it.DeviceState == ConnDeviceState.AdbOnline || it.DeviceState == ConnDeviceState.AdbAuthRequest) && it.Serial == serial);
				if (connectionDeviceAbstract != null)
				{
					adbConnectionDevice = (AdbConnectionDevice)connectionDeviceAbstract;
					this._cachedDeviceList.Remove(connectionDeviceAbstract);
				}
			}
			if (adbConnectionDevice != null)
			{
				this.RaiseDeviceRemoved(adbConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Removed a adb device(offline),Serial:" + serial);
			}
		}
		public void AppendForOdbOnline(string serial)
		{
			OdbConnectionDevice odbConnectionDevice = null;
			lock (this)
			{
				// ODB entries are matched only by OdbOnline, so an ADB or Wi-Fi entry with the
				// same serial does not block this add.
				ConnectionDeviceAbstract connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.DeviceState == ConnDeviceState.OdbOnline && it.Serial == serial);
				if (connectionDeviceAbstract == null)
				{
					odbConnectionDevice = new OdbConnectionDevice(this, serial);
					this._cachedDeviceList.Add(odbConnectionDevice);
				}
			}
			if (odbConnectionDevice != null)
			{
				this.ManualDisconnectWifi();
				ModuleInterface.Action(10008, 1, 0, "LANBETEC", serial);
				this.RaiseDeviceAppend(odbConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Append a odb device(online),Serial:" + serial);
			}
		}
		public void RemoveForOdbOffline(string serial)
		{
			OdbConnectionDevice odbConnectionDevice = null;
			lock (this)
			{
				ConnectionDeviceAbstract connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.DeviceState == ConnDeviceState.OdbOnline && it.Serial == serial);
				if (connectionDeviceAbstract != null)
				{
					odbConnectionDevice = (OdbConnectionDevice)connectionDeviceAbstract;
					this._cachedDeviceList.Remove(connectionDeviceAbstract);
				}
			}
			if (odbConnectionDevice != null)
			{
				this.RaiseDeviceRemoved(odbConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Removed a odb device(offline),Serial:" + serial);
			}
		}
		public void AppendWifi(string serial, string brand, string model, string ipAddr, int port)
		{
			WifiConnectionDevice wifiConnectionDevice = null;
			lock (this)
			{
				// Duplicate check is by serial only; if the serial is already known, the new
				// brand, model, address and port are ignored and the old entry stays.
				ConnectionDeviceAbstract connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.DeviceState == ConnDeviceState.WifiRecognized && it.Serial == serial);
				if (connectionDeviceAbstract == null)
				{
					wifiConnectionDevice = new WifiConnectionDevice(this, serial, brand, model, ipAddr, port);
					this._cachedDeviceList.Add(wifiConnectionDevice);
				}
			}
			if (wifiConnectionDevice != null)
			{
				this.RaiseDeviceAppend(wifiConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Append a wifi device(online),Serial:" + serial);
			}
		}
		public void RemoveWifi(string serial)
		{
			WifiConnectionDevice wifiConnectionDevice = null;
			lock (this)
			{
				// Only the WifiRecognized entry for this serial is removed; ADB or ODB entries
				// with the same serial stay in the list.
				ConnectionDeviceAbstract connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.DeviceState == ConnDeviceState.WifiRecognized && it.Serial == serial);
				if (connectionDeviceAbstract != null)
				{
					wifiConnectionDevice = (WifiConnectionDevice)connectionDeviceAbstract;
					this._cachedDeviceList.Remove(connectionDeviceAbstract);
				}
			}
			if (wifiConnectionDevice != null)
			{
				this.RaiseDeviceRemoved(wifiConnectionDevice);
				this.ConnectionManager.Logger.Info("ConnectionManager, Removed a wifi device(offline),Serial:" + serial);
			}
		}
		public ConnectionDeviceAbstract GetConnectedDevice()
		{
			ConnectionDeviceAbstract result;
			lock (this)
			{
				// Returns the first Connected entry in insertion order, or null when none is
				// connected or the list is empty.
				result = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.ConnectionState == ConnectionState.Connected);
			}
			return result;
		}
		public ConnectionDeviceAbstract GetConnectingDevice()
		{
			ConnectionDeviceAbstract result;
			lock (this)
			{
				result = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.ConnectionState == ConnectionState.Connecting);
			}
			return result;
		}
		public ConnectionDeviceAbstract GetConnectableDevice()
		{
			ConnectionDeviceAbstract connectionDeviceAbstract;
			lock (this)
			{
				// Priority is Wi-Fi, then ODB, then ADB; for example, with an ADB entry in Ready
				// and a Wi-Fi entry in ConnectFailed, the Wi-Fi one is returned even if the ADB
				// entry was added first.
				connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.DeviceState == ConnDeviceState.WifiRecognized && (it.ConnectionState == ConnectionState.Ready || it.ConnectionState == ConnectionState.ConnectFailed));
				if (connectionDeviceAbstract == null)
				{
					// For ODB and ADB a SoketBroken device counts as connectable again, while
					// Wi-Fi accepts ConnectFailed instead.
					connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => it.DeviceState == ConnDeviceState.OdbOnline && (it.ConnectionState == ConnectionState.Ready || it.ConnectionState == ConnectionState.SoketBroken));
				}
				if (connectionDeviceAbstract == null)
				{
					connectionDeviceAbstract = this._cachedDeviceList.Find((ConnectionDeviceAbstract it) => (it.DeviceState == ConnDeviceState.AdbOnline || it.DeviceState == ConnDeviceState.AdbAuthRequest) && (it.ConnectionState == ConnectionState.Ready || it.ConnectionState == ConnectionState.SoketBroken));
				}
			}
			return connectionDeviceAbstract;
		}
		public void RaiseDeviceAppend(ConnectionDeviceAbstract device)
		{
			// Copying the delegate to a local first means a handler removed between the null check
			// and the call cannot cause a null invocation.
			Action<ConnectionDeviceAbstract> deviceArrived = this.DeviceArrived;
			if (deviceArrived != null)
			{
				deviceArrived(device);
			}
		}
		public void RaiseDeviceRemoved(ConnectionDeviceAbstract device)
		{
			Action<ConnectionDeviceAbstract> deviceRemoted = this.DeviceRemoted;
			if (deviceRemoted != null)
			{
				deviceRemoted(device);
			}
		}
		public void RaiseDeviceStateChanged(ConnectionDeviceAbstract device)
		{
			Action<ConnectionDeviceAbstract> deviceStateChanged = this.DeviceStateChanged;
			if (deviceStateChanged != null)
			{
				deviceStateChanged(device);
			}
		}
		/// <summary>
		/// Creates an empty device list; nothing is added until one of the Append methods is
		/// called.
		/// </summary>
		public ConnectionDeviceManager(ConnectionManager connectionManager)
		{
			this.ConnectionManager = connectionManager;
			this._cachedDeviceList = new List<ConnectionDeviceAbstract>();
		}
	}
}
