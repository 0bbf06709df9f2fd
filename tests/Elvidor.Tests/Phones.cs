using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// Phones for the tests: the phone stand-in (stubs/Phone), found and connected by the program's own phone module as
    /// Program starts it (PhoneModuleInterface.Initialize/Setup, ConnectionManager.StartOdbAdbService/StartWifiService)
    /// through the bridge stand-in (stubs/NativeModule). The program connects one phone at a time: test classes that plug
    /// phones carry [Collection(Phones.Collection)] and unplug (Dispose) each phone they plug.
    /// </summary>
    internal static class Phones
    {
        public const string Collection = "Phone";

        private static readonly object s_lock = new object();
        private static ConnectionManager s_manager;
        private static int s_count;

        public static ConnectionManager Manager
        {
            get
            {
                StartModule();
                return s_manager;
            }
        }

        /// <summary>
        /// A new phone from the seed data (setup may change it first), plugged in over USB unless usb is false.
        /// </summary>
        public static PhoneStandIn Plug(Action<PhoneData> setup = null, bool usb = true)
        {
            StartModule();
            string folder = Path.Combine(Path.GetTempPath(), "misavan-phone-" + Guid.NewGuid().ToString("N"));
            string serial = @"\\?\usb#vid_22d9&pid_2769&mi_01#7&" + Interlocked.Increment(ref s_count) + "&0&0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
            return PhoneStandIn.Start(folder, serial, setup, usb);
        }

        /// <summary>
        /// The connection the program opened to the phone (waits up to 30 s for it).
        /// </summary>
        public static IPhoneConnection Connect(PhoneStandIn phone)
        {
            ConnectionDeviceAbstract device = null;
            Assert.True(SpinWait.SpinUntil(() => (device = Manager.GetConnectedDevice()) != null && device.Serial == phone.Serial, 30000),
                "The program did not connect the phone " + phone.Serial);
            return device.CurrentConnection;
        }

        private static void StartModule()
        {
            lock (s_lock)
            {
                if (s_manager != null)
                    return;
                // Program.Main's instance: the bridge's callback checks Program.Instance.IsHalting
                typeof(Program).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, Activator.CreateInstance(typeof(Program), true));
                ProgramStore.Open();  // the Directory module, which the connect step asks for the install folder
                Environment.SetEnvironmentVariable("MISAVAN_PHONE_ADB", "127.0.0.1:" + PhoneStandIn.AdbServerPort);
                PhoneModuleInterface.Initialize();
                PhoneModuleInterface.Setup();
                s_manager = (ConnectionManager)PhoneModuleInterface.ConnectionManager;
                s_manager.StartOdbAdbService();
                s_manager.StartWifiService();
            }
        }
    }

    /// <summary>
    /// A class fixture: one seed phone connected over USB for all tests of a class (they share its data), unplugged at the end.
    /// </summary>
    public sealed class ConnectedPhone : IDisposable
    {
        public ConnectedPhone()
        {
            Phone = Phones.Plug();
            Connection = Phones.Connect(Phone);
        }

        public PhoneStandIn Phone { get; private set; }
        public IPhoneConnection Connection { get; private set; }

        public void Dispose()
        {
            Phone.Dispose();
        }
    }
}
