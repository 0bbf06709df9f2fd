/*
 * Connects a phone over ADB or ODB through a fixed chain of device steps, then reports the outcome
 * to statistics and the connection manager. OpenConnection blocks its caller while it works. It
 * reads brand and model, checks whether the service app is installed, and pushes and installs the
 * bundled APK when it is not. It then starts the service, forwards a free local port, connects a
 * socket and checks the service version, uninstalling and reinstalling when that version is too
 * old. CancelConnecting only raises a flag on the shared cancellation source, which OpenConnection
 * polls between steps; one lock guards that source for both methods.
 */
using System;
using System.Threading;
using System.IO;

using Elvidor.Sockets;
using Hp = Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.Phone.Internal
{
    public abstract class AdbConnectionDeviceBase : ConnectionDeviceAbstract
    {
        /// <summary>
        /// Exists only while OpenConnection runs. It is null before the first attempt and after
        /// each attempt ends, which is how CancelConnecting knows there is nothing to cancel.
        /// </summary>
        volatile CancellationTokenSource _connectionSource;
        private readonly object _connectionSourceLock = new object();

        protected AdbConnectionDeviceBase(ConnectionDeviceManager dm)
            : base(dm)
        {
            _connectionSource = null;
        }

        /// <summary>
        /// Returns true only when a UsbConnection was built and stored in CurrentConnection. Every
        /// other exit reaches End and leaves ConnectionState at ConnectFailed or ConnectCanceled. A
        /// cancel is seen at the next poll, so a device call or sleep already under way finishes
        /// first.
        /// </summary>
        public override bool OpenConnection()
        {
            lock (DeviceManager)
            {
                // Marked Connecting under the manager lock before any device work starts.
                ConnectionState = ConnectionState.Connecting;
            }

            // A fresh source for each attempt; End disposes it and sets the field back to null.
            _connectionSource = new CancellationTokenSource();

            bool connected = false;

            EventSocket tcpsocket = null;
            // cfr and allReason hold the failure reason and allExtendString the device's message.
            // They are reported only when the attempt fails without being cancelled.
            string connType = null, allReason = null, allExtendString = null, cfr = null;
            AdbComponent adbcomponent = null;

            // The device state picks the tool component: AdbOnline uses the ADB component and
            // OdbOnline the ODB one.
            if (DeviceState == Hp.ConnDeviceState.AdbOnline)
            {
                connType = "ADB";
                adbcomponent = DeviceManager.ConnectionManager.GetAdbComponent();
            }
            else if (DeviceState == Hp.ConnDeviceState.OdbOnline)
            {
                connType = "ODB";
                adbcomponent = DeviceManager.ConnectionManager.GetOdbComponent();
            }

            Elvidor.Statis.ModuleInterface.Action(10010, 1, 0, connType, null);    // 10010 connect physical device

            Logger.Debug("OpenConnection begin.");
            Logger.Debug("#####ConnectionNotify(ConnectBegin, null)#####");

            // Listeners get ConnectingStarted before any device step runs; ConnectingCompleted is
            // raised at End whatever the outcome.
            DeviceManager.ConnectionManager.RaiseConnectingStarted(this);

            //连接过程之中的统计记录
            Elvidor.Statis.PerformanceCounter.Set();

            // Brand and Model go to statistics and to the new connection. assertPort is assigned
            // only after a successful socket connect.
            String Brand = null, Model = null, StrOutMessage = null, rsvString = null;
            Int32 assertPort;
            InstallError outInstallError = InstallError.INSTALL_FAILED_UNKNOWN;
            bool serviceInstalled = false;

            // Runs at most once, because every path ends in a break. The loop acts as a block that
            // any step can leave with break to reach End.
            while (true)
            {
                // Cancellation is not passed into the component calls; it is polled before and
                // after each step and each sleep.
                if (_connectionSource.IsCancellationRequested) // 放弃连接
                {
                    break;
                }

                // Brand is read up to three times, one second apart. The first two failures are
                // each sent to statistics under their own code, and the third failure fails the
                // attempt.
                if (!adbcomponent.ReadMobileBrand(Serial, out Brand, out StrOutMessage))
                {
                    Thread.Sleep(1000);

                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                    {
                        break;
                    }

                    Logger.Error("OpenConnection section 1, read mobile brand first failed");

                    Elvidor.Statis.ModuleInterface.Action(10022, 1, 0, Serial, StrOutMessage);

                    Logger.Info("OpenConnection section 1, try to read mobile brand second.");

                    if (!adbcomponent.ReadMobileBrand(Serial, out Brand, out StrOutMessage))
                    {
                        Thread.Sleep(1000);

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                        {
                            break;
                        }

                        Logger.Error("OpenConnection section 1, read mobile brand second failed");

                        Elvidor.Statis.ModuleInterface.Action(10025, 1, 0, Serial, StrOutMessage);

                        Logger.Info("OpenConnection section 1, try to read mobile brand third.");

                        if (!adbcomponent.ReadMobileBrand(Serial, out Brand, out StrOutMessage))
                        {
                            Thread.Sleep(1000);

                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                            {
                                break;
                            }

                            Logger.Error("OpenConnection section 1, read mobile brand third failed");
                            cfr = StaticConnectFailed.CfrReadBrandFailed;
                            allReason = StaticConnectFailed.CfrReadBrandFailed;
                            allExtendString = StrOutMessage;
                            break;
                        }
                    }
                }
                // Only the exact spellings "LANBETEC" and "lanbetec" pass. Any other brand,
                // including mixed case such as "Lanbetec", fails the attempt.
                if (Brand != "LANBETEC" && Brand != "lanbetec")
                {
                    Logger.Debug("OpenConnection, brand not allowed. " + Brand);

                    cfr = "NOT LANBETEC Brand";
                    allReason = "NOT LANBETEC Brand";
                    allExtendString = "NOT LANBETEC Brand";

                    break;
                }
                
                Logger.Debug("OpenConnection, brand=" + Brand);
                
                if (_connectionSource.IsCancellationRequested) // 放弃连接
                {
                    break;
                }
                
                // Model is read at most twice. Unlike brand, the second failure already fails the
                // attempt.
                if (!adbcomponent.ReadMobileModel(Serial, out Model, out StrOutMessage))
                {
                    Thread.Sleep(500);

                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                    {
                        break;
                    }

                    Logger.Error("OpenConnection section 1, read mobile model first failed");

                    Elvidor.Statis.ModuleInterface.Action(10023, 1, 0, Serial, StrOutMessage);

                    Logger.Info("OpenConnection section 1, try to read mobile model second.");

                    if (!adbcomponent.ReadMobileModel(Serial, out Model, out StrOutMessage))
                    {
                        Thread.Sleep(1000);

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                        {
                            break;
                        }
                        Logger.Error("OpenConnection section 1, read mobile model second failed");
                        cfr = StaticConnectFailed.CfrReadModelFailed;
                        allReason = StaticConnectFailed.CfrReadModelFailed;
                        allExtendString = StrOutMessage;
                        break;
                    }
                }

                Logger.Debug("OpenConnection, model=" + Model);

                // Brand and model reach statistics here; the full phone info is sent only on
                // success.
                Elvidor.Statis.ModuleInterface.UpdatePhoneInfo("", Brand, Model, "", "");
                
                if (_connectionSource.IsCancellationRequested) // 放弃连接
                {
                    break;
                }

                // Tried once: if the installed check itself fails, the attempt fails. Otherwise
                // serviceInstalled decides whether the APK is pushed and installed below.
                if (!adbcomponent.ReadMobileServiceInstalled(Serial, out serviceInstalled, out StrOutMessage))
                {
                    Thread.Sleep(1000);
                    
                    if (_connectionSource.IsCancellationRequested)
                        break;

                    Logger.Error("OpenConnection section 1, read mobile packages list failed");

                    cfr = StaticConnectFailed.CfrReadInstalledFailed;
                    allReason = StaticConnectFailed.CfrReadInstalledFailed;
                    allExtendString = StrOutMessage;
                    break;
                }

                Logger.Debug("OpenConnection, serviceInstalled=" + serviceInstalled);

                if (_connectionSource.IsCancellationRequested) // 放弃连接
                {
                    break;
                }

                string apkpath = Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath();
                String apkfilename = "general.apk", apkremoteName = "misavan.apk";
                // Minimum service version, packed by ConvertVersionComparable: "4.0.183" gives
                // (4<<16) + (0<<8) + 183 = 262327.
                Int32 compareVer = ConvertVersionComparable("4.0.183");
                // Only the exact brand "LANBETEC" switches to lanbetec.apk; the lower-case brand
                // keeps general.apk. Both brands use the same minimum version.
                if (Brand.Equals("LANBETEC"))
                {
                    apkfilename = "lanbetec.apk";
                    compareVer = ConvertVersionComparable("4.0.183");
                }
                apkfilename = Path.Combine(apkpath, apkfilename);

                Logger.Debug("OpenConnection, apk=" + apkfilename);

                // The APK must be in the install directory even when the service is already
                // installed, because this check runs before the installed flag is looked at.
                if (!File.Exists(apkfilename))
                {
                    cfr = StaticConnectFailed.CfrLanbetecApkNotExist;
                    allReason = StaticConnectFailed.CfrLanbetecApkNotExist;
                    allExtendString = "";

                    Logger.Debug("OpenConnection, apk file is not existed.");

                    break;
                }

                // Goes round again only after an outdated service was uninstalled (needReinstall),
                // so the APK is pushed and installed afresh. Every other path leaves with break or
                // goto End.
                while (true)
                {
                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                        break;

                    if (!serviceInstalled)
                    {
                        // The push goes first to /data/local/tmp and, if that fails, to
                        // /mnt/sdcard/elvidor. remoteApk keeps the path that worked, and the
                        // install uses that path.
                        String remoteApk = "/data/local/tmp/" + apkremoteName;

                        if (!adbcomponent.PutFile(Serial, apkfilename, remoteApk, null, out StrOutMessage))
                        {
                            Thread.Sleep(500);

                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                                break;

                            Logger.Error("OpenConnection section 2, put file to " + remoteApk + " failed");

                            Elvidor.Statis.ModuleInterface.Action(10019, 1, 0, Serial, StrOutMessage);

                            remoteApk = "/mnt/sdcard/elvidor/" + apkremoteName;
                            if (!adbcomponent.PutFile(Serial, apkfilename, remoteApk, null, out StrOutMessage))
                            {
                                Thread.Sleep(1000);

                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    break;

                                Logger.Error("OpenConnection section 3, reput file to " + remoteApk + " failed");
                                cfr = StaticConnectFailed.CfrPutFileFailed;
                                allReason = StaticConnectFailed.CfrPutFileFailed;
                                allExtendString = StrOutMessage;
                                break;
                            }
                        }

                        Logger.Debug("OpenConnection, apk file put to '" + remoteApk + "' succeed.");

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            break;

                        // Install is tried twice on internal storage, then once on external
                        // storage; only the third failure fails the attempt.
                        if (!adbcomponent.InstallPackage(Serial, remoteApk, InstallLocation.Internal, true, out outInstallError, out StrOutMessage))
                        {
                            Thread.Sleep(1000);

                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                                break;

                            Logger.Error("OpenConnection section 4, install on internal failed " + outInstallError);

                            Elvidor.Statis.ModuleInterface.Action(10024, 1, 0, Serial, StrOutMessage);

                            Logger.Debug("OpenConnection section 4, try to reinstall on internal");

                            if (!adbcomponent.InstallPackage(Serial, remoteApk, InstallLocation.Internal, true, out outInstallError, out StrOutMessage))
                            {
                                Thread.Sleep(1000);

                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    break;

                                Logger.Error("OpenConnection section 4, reinstall on internal failed " + outInstallError);

                                Elvidor.Statis.ModuleInterface.Action(10029, 1, 0, Serial, StrOutMessage);

                                Logger.Debug("OpenConnection section 5, try to reinstall on external");

                                if (!adbcomponent.InstallPackage(Serial, remoteApk, InstallLocation.External, true, out outInstallError, out StrOutMessage))
                                {
                                    Thread.Sleep(1000);

                                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                                        break;

                                    Logger.Error("OpenConnection section 5, reinstall on external failed " + outInstallError);
                                    cfr = StaticConnectFailed.CfrInstallExternalFailed;
                                    allReason = StaticConnectFailed.CfrInstallExternalFailed;
                                    allExtendString = StrOutMessage;
                                    break;
                                }
                            }
                        }

                        Logger.Debug("OpenConnection, apk install succeed.");

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            break;

                        // One-second pause after a fresh install, before the service is started.
                        Thread.Sleep(1000);
                    }

                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                        break;

                    // assertAllTry counts failed steps in the retry loop below, and it first goes
                    // up only when a socket connect fails. While it is 0, a failure of
                    // StartElfService, GetFreePort or ForwardPort fails the attempt at once. After
                    // a failed connect those steps are retried too. Once the count reaches 3, the
                    // next failure of any step ends the attempt, so at most four connects are
                    // tried.
                    Int32 assertAllTry = 0;
                    // Set only after an uninstall, to send the outer loop round again. It is
                    // declared here so that each pass starts with false.
                    Boolean needReinstall = false;
                    while (true)
                    {
                        if (!adbcomponent.StartElfService(Serial, out StrOutMessage))
                        {
                            Thread.Sleep(1000);

                            // Uses goto End rather than break: a break would only leave this retry
                            // loop, and the code after it would go on as if the service had been
                            // reached.
                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                                goto End;

                            if (assertAllTry == 0)
                            {
                                Logger.Error("OpenConnection, StartElfService failed.");
                                cfr = StaticConnectFailed.CfrStartServiceFailed;
                                allReason = StaticConnectFailed.CfrStartServiceFailed;
                                allExtendString = StrOutMessage;
                                goto End;
                            }
                            else
                            {
                                if (assertAllTry > 2)
                                {
                                    Logger.Error("OpenConnection, StartElfService failed. For assert connect try.");
                                    cfr = StaticConnectFailed.CfrStartServiceForAssertFailed;
                                    allReason = StaticConnectFailed.CfrStartServiceForAssertFailed;
                                    allExtendString = StrOutMessage;
                                    goto End;
                                }
                                assertAllTry++;
                                Logger.Debug("OpenConnection, assert remote service failed #" + assertAllTry.ToString() + ", try agagin.(StartElfService)");
                                Thread.Sleep(1000);
                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    goto End;
                            }
                            continue;
                        }

                        Logger.Debug("OpenConnection, StartElfService succeed.");

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            goto End;

                        Int32 localtcp = NetHelper.GetFreePort();
                        // A result of 0 is handled as no free port, with the same retry rule as
                        // the other steps.
                        if (localtcp == 0)
                        {
                            if (assertAllTry == 0)
                            {
                                Logger.Error("OpenConnection, GetFreePort failed.");
                                cfr = StaticConnectFailed.CfrGetFreePortFailed;
                                allReason = StaticConnectFailed.CfrGetFreePortFailed;
                                allExtendString = "";
                                goto End;
                            }
                            else
                            {
                                if (assertAllTry > 2)
                                {
                                    Logger.Error("OpenConnection, GetFreePort failed. For assert connect try.");
                                    cfr = StaticConnectFailed.CfrGetFreePortForAssertFailed;
                                    allReason = StaticConnectFailed.CfrGetFreePortForAssertFailed;
                                    allExtendString = "";
                                    goto End;
                                }
                                assertAllTry++;
                                Logger.Debug("OpenConnection, assert remote service failed #" + assertAllTry.ToString() + ", try agagin.(GetFreePort)");
                                Thread.Sleep(1000);
                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    goto End;
                            }
                            continue;
                        }

                        Logger.Debug("OpenConnection, GetFreePort=" + localtcp);

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            goto End;

                        // Maps the free local port to port 8961 on the device, so the socket below
                        // reaches the service through localhost.
                        if (!adbcomponent.ForwardPort(Serial, localtcp, 8961, out StrOutMessage))
                        {
                            Thread.Sleep(1000);

                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                                goto End;

                            if (assertAllTry == 0)
                            {
                                Logger.Error("OpenConnection, forward tcp port failed.");
                                cfr = StaticConnectFailed.CfrForwardPortFailed;
                                allReason = StaticConnectFailed.CfrForwardPortFailed;
                                allExtendString = StrOutMessage;
                                goto End;
                            }
                            else
                            {
                                if (assertAllTry > 2)
                                {
                                    Logger.Error("OpenConnection, forward tcp port failed. For assert connect try.");
                                    cfr = StaticConnectFailed.CfrForwardPortForAssertFailed;
                                    allReason = StaticConnectFailed.CfrForwardPortForAssertFailed;
                                    allExtendString = StrOutMessage;
                                    goto End;
                                }
                                assertAllTry++;
                                Logger.Debug("OpenConnection, assert remote service failed #" + assertAllTry.ToString() + ", try agagin.(ForwardPort)");
                                Thread.Sleep(1000);
                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    goto End;
                            }
                            continue;
                        }

                        Logger.Debug("OpenConnection, ForwardPort succeed.");

                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            goto End;

                        // Waits two seconds after forwarding. It then disposes any socket left
                        // from an earlier pass, such as the one opened before an uninstall, so
                        // only the newest socket stays open.
                        Thread.Sleep(2000);
                        if (tcpsocket != null)
                        {
                            tcpsocket.Dispose();
                            tcpsocket = null;
                        }
                        // A null result means the connect failed; this case falls through to the
                        // retry count further down.
                        tcpsocket = adbcomponent.ConnectAssert(localtcp, out StrOutMessage);
                        if (tcpsocket != null)
                        {
                            Logger.Debug("OpenConnection, ConnectAssert succeed.");

                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                                goto End;

                            assertPort = localtcp;
                            if (!adbcomponent.ReadServiceVersion(assertPort, out rsvString, out StrOutMessage))
                            {
                                Thread.Sleep(1000);

                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    goto End;

                                Logger.Error("OpenConnection, query service version failed");

                                cfr = StaticConnectFailed.CfrReadSVersionFailed;
                                allReason = StaticConnectFailed.CfrReadSVersionFailed;
                                allExtendString = StrOutMessage;
                                goto End;
                            }

                            Logger.Debug("OpenConnection, ReadServiceVersion=" + rsvString);

                            // Example: service "4.0.183" packs to 262327 and is accepted.
                            // "4.0.182" packs to 262326, which is below compareVer, so the service
                            // is uninstalled and reinstalled from the bundled APK.
                            Int32 fv = ConvertVersionComparable(rsvString);
                            if (compareVer <= fv)
                            {
                                break;
                            }
                            else
                            {
                                if (_connectionSource.IsCancellationRequested) // 放弃连接
                                    goto End;

                                // A failed uninstall fails the attempt. On success the outer loop
                                // pushes and installs again, and the old socket stays in tcpsocket
                                // until the next connect replaces it.
                                if (!adbcomponent.UninstallServiceApp(Serial))
                                {
                                    Thread.Sleep(1000);

                                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                                        goto End;

                                    Logger.Error("OpenConnection, uninstall service failed");

                                    cfr = StaticConnectFailed.CfrUninstallSAppFailed;
                                    allReason = StaticConnectFailed.CfrUninstallSAppFailed;
                                    allExtendString = "";
                                    goto End;
                                }

                                Logger.Debug("OpenConnection, UninstallServiceApp succeed.");

                                serviceInstalled = false;
                                needReinstall = true;
                                break;
                            }
                        }

                        // Reached only when ConnectAssert returned null.
                        if (assertAllTry > 2)
                        {
                            Thread.Sleep(1000);

                            if (_connectionSource.IsCancellationRequested) // 放弃连接
                                goto End;

                            Logger.Error("OpenConnection, assert remote service failed");

                            cfr = StaticConnectFailed.CfrConnectAssertFailed;
                            allReason = StaticConnectFailed.CfrConnectAssertFailed;
                            allExtendString = StrOutMessage;
                            goto End;
                        }
                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            goto End;
                        assertAllTry++;
                        Logger.Debug("OpenConnection, assert remote service failed #" + assertAllTry.ToString() + ", try agagin.(ConnectAssert)");
                        Thread.Sleep(1000);
                        if (_connectionSource.IsCancellationRequested) // 放弃连接
                            goto End;
                    }

                    // Sends the outer loop back to push and install, since serviceInstalled is now
                    // false.
                    if (needReinstall)
                        continue;

                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                        goto End;

                    Hp.ConnectionDeviceAbstract.DeviceConfig devCfg = new Hp.ConnectionDeviceAbstract.DeviceConfig();

                    if (!_connectionSource.IsCancellationRequested) // 放弃连接
                    {
                        // Fills devCfg from the service through the forwarded port. On failure,
                        // connected stays false and the breaks lead to End as a failed attempt.
                        Boolean ret = adbcomponent.ReadSystemInfo(assertPort, ref devCfg, out StrOutMessage);

                        if (!ret)
                        {
                            cfr = "ReadSystemInfo Failed";
                            allReason = "ReadSystemInfo Failed";
                            allExtendString = "";
                        }
                        else
                        {
                            Logger.Debug("OpenConnection, ReadSystemInfo, IMEI=" + devCfg.Imei + ", androidVersion=" + devCfg.AndroidVersion
                                    + ", fireVersion=" + devCfg.FireVersion);

                            UsbConnection conn = new UsbConnection(this, tcpsocket)
                            {
                                Brand = Brand,
                                Model = Model,
                                AndroidVersion = devCfg.AndroidVersion,
                                IMEI = devCfg.Imei,
                                FireVersion = devCfg.FireVersion,
                                SimStatus = devCfg.SimStatus,
                                IsSinglePartition = devCfg.IsSinglePartition,
                                LocalPort = assertPort,
                                Serial = Serial,
                                ConnType = ConnType,
                                IP = "127.0.0.1",
                            };

                            PhoneConfig = devCfg;

                            CurrentConnection = conn;

                            // ConnectionState becomes Connected only after PhoneConfig and
                            // CurrentConnection have been set.
                            lock (DeviceManager)
                            {
                                ConnectionState = ConnectionState.Connected;
                            }

                            connected = true;
                        }
                    }
                    // Leaves the install loop once no reinstall is needed, whether or not the
                    // connection succeeded.
                    break;
                }
                break;
            }
// Every exit meets here; duration is measured from the Set call made before the loop. A failed or
// cancelled attempt disposes any open socket. Cancellation outranks a recorded failure reason, so
// a step that failed and was then cancelled is reported as cancelled.
End:
            {
                Int32 duration = Elvidor.Statis.PerformanceCounter.Get();

                if (!connected)
                {
                    if (tcpsocket != null)
                    {
                        tcpsocket.Dispose();
                        tcpsocket = null;
                    }

                    if (_connectionSource.IsCancellationRequested) // 放弃连接
                    {
                        lock (DeviceManager)
                        {
                            ConnectionState = ConnectionState.ConnectCanceled;
                        }

                        Logger.Info("#####ConnectionNotify(ConnectCancel, null)#####");

                        Elvidor.Statis.ModuleInterface.Action(10021, 1, duration, connType, null);
                    }
                    else
                    {
                        lock (DeviceManager)
                        {
                            ConnectionState = ConnectionState.ConnectFailed;
                        }

                        Logger.Info("#####ConnectionNotify(ConnectFailed, null)#####");

                        Elvidor.Statis.ModuleInterface.Action(10006, 1, 0, cfr, connType);
                        Elvidor.Statis.ModuleInterface.Action(10013, 1, 0, allReason, allExtendString);
                    }        
                }
                else
                {
                    Elvidor.Statis.ModuleInterface.UpdatePhoneInfo(CurrentConnection.IMEI, CurrentConnection.Brand, CurrentConnection.Model, CurrentConnection.AndroidVersion, CurrentConnection.FireVersion);
                    Elvidor.Statis.ModuleInterface.Action(10006, 1, duration, "OK", null);
                    Elvidor.Statis.ModuleInterface.Action(10020, 1, duration, Serial, connType);
                }

                // Disposed and cleared under the lock CancelConnecting takes, so a late cancel
                // finds null rather than a disposed source.
                lock (_connectionSourceLock)
                {
                    _connectionSource.Dispose();
                    _connectionSource = null;
                }

                // Raised on every outcome, after the final ConnectionState has been set.
                DeviceManager.ConnectionManager.RaiseConnectingCompleted(this);

                Logger.Info("#####ConnectionNotify(ConnectSucceed, null)#####");

                return connected;
            }
        }

        /// <summary>
        /// Has an effect only while OpenConnection runs. That attempt stops at its next
        /// cancellation check and ends with ConnectCanceled.
        /// </summary>
        public override void CancelConnecting()
        {
            lock (_connectionSourceLock)
            {
                if (_connectionSource != null)
                {
                    _connectionSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Packs each dot-separated number into 8 bits, from left to right: "4.0.183" gives
        /// ((4&lt;&lt;8)+0)&lt;&lt;8 + 183 = 262327. The results order correctly only for at most
        /// three parts, each below 256. Int32.Parse throws FormatException on a part that is not a
        /// number, such as "183-beta".
        /// </summary>
        private Int32 ConvertVersionComparable(String versionName)
        {
            String[] vers = versionName.Split('.');
            Int32 ret = 0;

            foreach (String ver in vers)
            {
                Int32 digital = Int32.Parse(ver);
                ret <<= 8;
                ret += digital;
            }

            return ret;
        }
    }
}
