/*
 * Keeps one LocalModel2 and one OtaLocalModel as static instances, created by Intialize and wired
 * up by Setup, which must come after Intialize because it calls into s_instance. When the main
 * window loads, both models load their databases; the first also sets up its web data loader and
 * cleans files. On application exit both are disposed and cleared.
 */
using System;

namespace Elvidor.Local {
    internal static class LocalModuleInterface {
        private static Elvidor.Local.Internal.LocalModel2 s_instance;
        private static Elvidor.Local.Internal.OtaLocalModel s_instance2;

        /// <summary>
        /// 第一个阶段
        /// </summary>
        public static void Intialize() {
            // Both instances must exist before Setup subscribes the handlers that use them.
            s_instance = new Elvidor.Local.Internal.LocalModel2();
            s_instance2 = new Elvidor.Local.Internal.OtaLocalModel();
        }

        /// <summary>
        /// 第二个阶段
        /// </summary>
        public static void Setup() {
            s_instance.SetupEventHandler();
            Elvidor.Program.Instance.MainWindowLoaded += OnMainWindowLoaded;
            Elvidor.Program.Instance.WpfApplicationExit += OnApplicationExit;
        }

        /// <summary>
        /// Subscribed by Setup, so database loading waits for the main window rather than running
        /// during startup.
        /// </summary>
        private static void OnMainWindowLoaded(object sender, EventArgs e) {
            s_instance.LoadDatabase();
            s_instance.SetupWebOfficialDataLoader();
            s_instance.CleanGarbageFilesOnPc();
            s_instance2.LoadDatabase();
        }

        /// <summary>
        /// After this runs, LocalModel and OtaLocalModel return null.
        /// </summary>
        private static void OnApplicationExit(object sender, EventArgs e) {
            s_instance.Dispose();
            s_instance = null;
            s_instance2.Dispose();
            s_instance2 = null;
        }

        public static Local.ILocalModel LocalModel {
            get { return s_instance; }
        }

        public static Local.IOtaLocalModel OtaLocalModel {
            get { return s_instance2; }
        }
    }
}
