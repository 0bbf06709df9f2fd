/*
 * Models a phone reached over Wi-Fi and runs its connection attempt. OpenConnection works
 * synchronously on the calling thread, moving ConnectionState from Connecting to Connected,
 * ConnectFailed or ConnectCanceled. CancelConnecting may be called from another thread to stop the
 * attempt. The two share a CancellationTokenSource that OpenConnection creates at its start and
 * disposes at its end. State changes are made while locking the DeviceManager, and the
 * ConnectionManager is told when the attempt starts and when it completes.
 */
using System;
using System.Threading;
using Elvidor.Sockets;
using Elvidor.Statis;

namespace Elvidor.Phone.Internal
{
    public class WifiConnectionDevice : ConnectionDeviceAbstract
    {
        public string Brand { get; private set; }
        public string Model { get; private set; }
        /// <summary>
        /// Only copied into the connection's IP; the connect call below takes no address.
        /// </summary>
        public string IpAddress { get; private set; }
        /// <summary>
        /// Copied into the connection's LocalPort on success.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Non-null only while OpenConnection runs; volatile so a thread calling CancelConnecting
        /// sees the current instance.
        /// </summary>
        private volatile CancellationTokenSource _connectionSource = null;
        /// <summary>
        /// Serializes CancelConnecting with the disposal at the end of OpenConnection.
        /// </summary>
        private readonly object _connectionSourceLock = new object();

        public override bool OpenConnection()
        {
            // A fresh source for each attempt; a cancel requested before this point, while the
            // field is null, is ignored and does not affect this attempt.
            _connectionSource = new CancellationTokenSource();

            lock (DeviceManager)
            {
                this.ConnectionState = Elvidor.Phone.ConnectionState.Connecting;
            }

            EventSocket socket = null;
            bool hr = false;
            string phoneBrand = "Wifi";

            // Reported before any check, so it is sent on every attempt, including one with a
            // rejected brand.
            ModuleInterface.Action(23004, 1, 0, phoneBrand, null);

            Logger.Info("OpenWifiConnection begin.");
            Logger.Info("ConnectionNotify(ConnectBegin, null)");
            DeviceManager.ConnectionManager.RaiseConnectingStarted(this);

            string failedReason = null;
            string statisFailReason = null;
            string statisFailDetail = null;

            // Brand checking 
            if (string.Compare(Brand, "LANBETEC", true/*ignore case*/) != 0)
            {
                // Only the brand LANBETEC, compared ignoring case, is accepted; any other,
                // including null, skips connecting and ends as ConnectFailed with this reason,
                // unless a cancel arrived meanwhile.
                Logger.InfoFormat("OpenConnection, brand {0} not allowed. ", Brand);
                failedReason = "NOT LANBETEC Brand";

                statisFailReason = "NOT LANBETEC Brand";
                statisFailDetail = "NOT LANBETEC Brand";
            }
            else
            {
                Logger.InfoFormat("OpenConnection, brand={0}, model={1}", Brand, Model);
                // Publishes brand and model early, with empty strings for the fields still
                // unknown; the full set is sent again on success.
                ModuleInterface.UpdatePhoneInfo("", Brand, Model, "", "");

                if (!_connectionSource.IsCancellationRequested)
                {
                    // Counts ConnectAssert attempts, so at most two are made: the first null
                    // socket retries after 500 ms, and the second ends the loop.
                    int assertRetryCount = 1;
                    do
                    {
                        if(socket != null)
                        {
                            socket.Dispose();
                            socket = null;
                        }

                        string sDetail = null;
                        // Returns null on failure, with sDetail carrying the detail that becomes
                        // the statistics detail on the second failure.
                        socket = WifiServicer.Instance.ConnectAssert(out sDetail);
                        if (null != socket)
                        {
                            Logger.Debug("OpenConnection, ConnectAssert succeed.");

                            string androidVersion = null;
                            string imei = null;
                            string fireVersion = null;
                            bool bSinglePartition = false;
                            // If a cancel arrived after the socket opened, hr stays false and the
                            // socket is disposed after the loop.
                            if (!_connectionSource.IsCancellationRequested)
                            {
                                if (!WifiServicer.Instance.ReadSystemInfo(out androidVersion, out imei, out fireVersion, out bSinglePartition, out sDetail))
                                {
                                    failedReason = "ReadSystemInfo Failed";
                                    statisFailReason = "ReadSystemInfo Failed";
                                    statisFailDetail = "";
                                }
                                else
                                {
                                    // Null fields become empty strings, so the log line and the
                                    // later UpdatePhoneInfo receive no nulls.
                                    if (androidVersion == null)
                                        androidVersion = "";
                                    if (imei == null)
                                        imei = "";
                                    if (fireVersion == null)
                                        fireVersion = "";

                                    Logger.Debug("OpenConnection, ReadSystemInfo, IMEI=" + imei + ", androidVersion=" + androidVersion + ", fireVersion=" + fireVersion);

                                    // The socket is handed to the new connection and is not
                                    // disposed on this path.
                                    CurrentConnection = new WifiConnection(this, socket)
                                    {
                                        Brand = this.Brand,
                                        Model = this.Model,
                                        AndroidVersion = androidVersion,
                                        IMEI = imei,
                                        FireVersion = fireVersion,
                                        LocalPort = Port,
                                        Serial = Serial,
                                        ConnType = ConnType,
                                        IP = IpAddress,
                                        IsSinglePartition = bSinglePartition, 
                                    };

                                    lock (DeviceManager)
                                    {
                                        this.ConnectionState = Elvidor.Phone.ConnectionState.Connected;
                                    }

                                    hr = true;
                                }
                            }

                            // Leaves the loop after any obtained socket, whether or not system
                            // info was read, so ReadSystemInfo is never retried.
                            break;
                        }
                        else if (assertRetryCount > 1)
                        {
                            // Second failure: after a short wait, a cancel removes the Wi-Fi
                            // device from the manager; otherwise the failure is recorded with the
                            // detail from ConnectAssert.
                            Thread.Sleep(500);
                            if (_connectionSource.IsCancellationRequested)
                            {
                                DeviceManager.RemoveWifi(Serial);
                            }
                            else
                            {
                                Logger.Error("OpenConnection, assert remote service failed");
                                failedReason = StaticConnectFailed.CfrConnectAssertFailed;
                                statisFailReason = StaticConnectFailed.CfrConnectAssertFailed;
                                statisFailDetail = sDetail;
                            }                            
                            break;
                        }
                        else
                        {
                            if (_connectionSource.IsCancellationRequested)
                            {
                                DeviceManager.RemoveWifi(Serial);
                                break;
                            }
                            else
                            {
                                // Goes from 1 to 2, so the next null socket takes the branch above
                                // and stops.
                                assertRetryCount++;
                                Logger.Debug("OpenConnection, assert remote service failed #" + assertRetryCount + ", try agagin.");
                                Thread.Sleep(500);
                                // Checked again after the wait so that a cancel during the sleep
                                // also removes the device, which the loop condition alone would
                                // not do.
                                if (_connectionSource.IsCancellationRequested)
                                {
                                    DeviceManager.RemoveWifi(Serial);
                                    break;
                                }
                            }
                                
                        }              
                                
                    } while (!_connectionSource.IsCancellationRequested);
                }
            }

            int pc = PerformanceCounter.Get();
            if (!hr)
            {
                // Covers a socket that was obtained but not handed to a connection, after a failed
                // ReadSystemInfo or a cancel.
                if (socket != null)
                {
                    socket.Dispose();
                    socket = null;
                }

                // Cancellation outweighs any recorded failure reason: an unsuccessful attempt is
                // reported as canceled whenever a cancel was requested.
                if (_connectionSource.IsCancellationRequested)
                {
                    lock (DeviceManager) { this.ConnectionState = Elvidor.Phone.ConnectionState.ConnectCanceled; }
                    Logger.Info("OpenConnection User cancel connect.");
                    ModuleInterface.Action(10021, 1, pc, phoneBrand, null);
                }
                else
                {
                    lock (DeviceManager) { this.ConnectionState = Elvidor.Phone.ConnectionState.ConnectFailed; }
                    ModuleInterface.Action(23005, 1, 0, failedReason, Serial);
                    ModuleInterface.Action(23007, 1, 0, statisFailReason, statisFailDetail);
                }
            }
            else
            {
                // Sends the complete phone information now that the IMEI and versions are known.
                ModuleInterface.UpdatePhoneInfo(CurrentConnection.IMEI, CurrentConnection.Brand, CurrentConnection.Model, CurrentConnection.AndroidVersion, CurrentConnection.FireVersion);
                ModuleInterface.Action(23005, 1, pc, "OK", null);
                ModuleInterface.Action(23006, 1, pc, Serial, phoneBrand);
            }
            // Disposed under the same lock CancelConnecting takes, so a cancel either runs before
            // disposal or finds null and does nothing.
            lock (_connectionSourceLock)
            {
                _connectionSource.Dispose();
                _connectionSource = null;
            }
            // Raised on every path, whether success, failure or cancel, after the final state has
            // been set.
            DeviceManager.ConnectionManager.RaiseConnectingCompleted(this);

            return hr;
        }

        public override void CancelConnecting()
        {
            lock (_connectionSourceLock)
            {
                // Null outside an OpenConnection call, in which case the request is ignored.
                if (null != _connectionSource)
                    _connectionSource.Cancel();
            }
        }

        /// <summary>
        /// Starts the device recognized and Ready with no connection; OpenConnection must be called
        /// to create one.
        /// </summary>
        public WifiConnectionDevice(ConnectionDeviceManager dm, string serialnumber, string brand, string model, string ipAddress, int port)
            : base(dm)
        {
            DeviceState = ConnDeviceState.WifiRecognized;

            Serial = serialnumber;
            ConnectionState = Elvidor.Phone.ConnectionState.Ready;

            Brand = brand;
            Model = model;
            IpAddress = ipAddress;
            Port = port;

            CurrentConnection = null; // Not connect now.
        }
    }
}
