using System;
using System.Threading;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.Stubs;
using Elvidor.Wifi;
using Xunit;

namespace Elvidor.Tests
{
    [Collection(Phones.Collection)]
    public class PhoneConnectionTests
    {
        [Fact]
        public void ConnectsAPhoneOverUsbReadsItsStorageAndLosesItWhenUnplugged()
        {
            var model = (MobileModel)PhoneModuleInterface.PhoneModel;
            ConnectionDeviceAbstract lost = null;
            Action<ConnectionDeviceAbstract> onLost = d => lost = d;
            UsbConnection connection;
            using (PhoneStandIn phone = Phones.Plug(d => d.Imei = "860000000000042"))
            {
                connection = (UsbConnection)Phones.Connect(phone);
                Assert.Equal(new[] { "LANBETEC", "LBT-R7", "860000000000042", "4.4.4", "127.0.0.1" },
                    new[] { connection.Brand, connection.Model, connection.IMEI, connection.AndroidVersion, connection.IP });

                // MobileModel loads the storage summary when the connection is established
                Assert.True(SpinWait.SpinUntil(model.IsStorageInfoLoaded, 10000));
                Assert.Equal("/storage/sdcard0", model.SdcardMountedPath);
                Assert.Equal(8UL << 30, model.SdcardCapacity);
                Assert.Equal((8UL << 30) - (ulong)PhoneStandIn.SizeOf(phone.SdCardFolder), model.SdcardAvailable);
                Assert.Equal(model.SdcardCapacity + model.MemoryCapacity, model.MergedStorageCapacity);
                Phones.Manager.ConnectionLosed += onLost;
            }
            try
            {
                Assert.True(SpinWait.SpinUntil(() => lost != null, 10000));
                Assert.Null(Phones.Manager.GetConnectedDevice());
                Assert.False(connection.SysQuerySdcardStorageInfo(new StorageInfo()));
            }
            finally
            {
                Phones.Manager.ConnectionLosed -= onLost;
            }
        }

        [Fact]
        public void ConnectsAPhoneOverWifiFromItsAnnouncementAndLosesItWhenItLeaves()
        {
            using (PhoneStandIn phone = Phones.Plug(usb: false))
            {
                int servicePort = phone.ConnectWifi("127.0.0.1", IpHelper.Instance.Port);

                var connection = (WifiConnection)Phones.Connect(phone);
                Assert.Equal(new object[] { "127.0.0.1", servicePort, "860000000000001" }, new object[] { connection.IP, connection.LocalPort, connection.IMEI });
                Assert.True(connection.SysQuerySdcardStorageInfo(new StorageInfo()));
                // the service's install reply names pm's failure
                InstallError code;
                string error;
                Assert.False(connection.PmInstallPackage("/sdcard/none.apk", InstallLocation.Auto, true, out code, out error));
                Assert.Equal(InstallError.INSTALL_FAILED_INVALID_URI, code);
            }
            // the heartbeat finds the phone gone
            Assert.True(SpinWait.SpinUntil(() => Phones.Manager.GetConnectedDevice() == null, 10000));
        }

        [Fact]
        public void RefusesAPhoneOfAnotherBrand()
        {
            ConnectionDeviceAbstract failed = null;
            Action<ConnectionDeviceAbstract> onFailed = d => failed = d;
            Phones.Manager.ConnectFailed += onFailed;
            try
            {
                using (PhoneStandIn phone = Phones.Plug(d => d.Brand = "Xiaomi"))
                {
                    Assert.True(SpinWait.SpinUntil(() => failed != null && failed.Serial == phone.Serial, 15000));
                    Assert.Null(Phones.Manager.GetConnectedDevice());
                    Assert.False(phone.ServiceRunning);
                }
            }
            finally
            {
                Phones.Manager.ConnectFailed -= onFailed;
            }
        }

        [Fact]
        public void ReinstallsAServiceOlderThan4_0_183()
        {
            using (PhoneStandIn phone = Phones.Plug(d => d.FindApp(PhoneStandIn.ServicePackage).VersionName = "4.0.182"))
            {
                Phones.Connect(phone);
                // the placeholder lanbetec.apk beside the program says 4.0.183
                Assert.Equal("4.0.183", phone.Data.FindApp(PhoneStandIn.ServicePackage).VersionName);
            }
        }
    }
}
