using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Test classes that plug phones share this collection so xUnit never runs them side by
        /// side.
        /// </summary>
        public const string Collection = "Phone";

        /// <summary>
        /// Guards the one-time module start, since Manager and Plug can be reached from several
        /// test classes.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// A new GUID per run keeps this run's phone folders apart from other runs. The folder is
        /// removed when the domain unloads.
        /// </summary>
        private static readonly string s_folder = Path.Combine(Path.GetTempPath(), "misavan-phones-" + Guid.NewGuid().ToString("N"));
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
            // Interlocked keeps n unique even if phones are plugged from parallel threads. It
            // names both the phone's folder and its serial.
            int n = Interlocked.Increment(ref s_count);
            // n sits inside the serial, so every plugged phone gets its own serial, which Connect
            // then matches.
            string serial = @"\\?\usb#vid_22d9&pid_2769&mi_01#7&" + n + "&0&0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
            return PhoneStandIn.Start(Path.Combine(s_folder, n.ToString()), serial, setup, usb);
        }

        /// <summary>
        /// The connection the program opened to the phone (waits up to 30 s for it).
        /// </summary>
        public static IPhoneConnection Connect(PhoneStandIn phone)
        {
            ConnectionDeviceAbstract device = null;
            // A non-null device is not enough: the serial must be this phone's. The lambda also
            // assigns device for the return below.
            Assert.True(SpinWait.SpinUntil(() => (device = Manager.GetConnectedDevice()) != null && device.Serial == phone.Serial, 30000),
                "The program did not connect the phone " + phone.Serial);
            return device.CurrentConnection;
        }

        /// <summary>
        /// Raises an event of the program's model by start and collects count of its arguments (waits up to timeout ms).
        /// </summary>
        public static List<T> Await<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, Action start, int count, int timeout)
        {
            var got = new List<T>();
            var done = new ManualResetEventSlim();
            // The event may be raised on another thread, so the list and its count are only
            // touched under the lock.
            EventHandler<T> handler = (sender, e) => { lock (got) { got.Add(e); if (got.Count >= count) done.Set(); } };
            // Subscribed before start, so an event that start raises synchronously is not missed.
            add(handler);
            try
            {
                start();
                Assert.True(done.Wait(timeout));
            }
            finally
            {
                // Unsubscribed even when the wait fails, so events from later tests do not land in
                // this list.
                remove(handler);
            }
            return got;
        }

        private static void StartModule()
        {
            lock (s_lock)
            {
                // Only the first caller starts the module; later ones return the same manager.
                if (s_manager != null)
                    return;
                // Program.Main's instance: the bridge's callback checks Program.Instance.IsHalting
                typeof(Program).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, Activator.CreateInstance(typeof(Program), true));
                AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
                {
                    if (System.IO.Directory.Exists(s_folder))
                        System.IO.Directory.Delete(s_folder, true);
                };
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
