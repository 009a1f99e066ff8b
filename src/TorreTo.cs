/*
 * Runs as a Windows service that, on start, hands setup to a thread-pool thread so the control
 * manager is not held waiting. Setup clears the log file, creates a per-user local application
 * data folder, then initializes three components before starting them in the same order. Stopping
 * shuts the components down in a different order, ending with the event log monitor. The static
 * fields share the running instance and the data path with other code.
 */
using System;
using System.IO;
using System.ServiceProcess;
using static MELDEVIK.TorreTo.Helper;

namespace MELDEVIK.TorreTo {
    internal class TorreTo : ServiceBase {
        /// <summary>
        /// Set in OnStart, so it stays null until the service has been started.
        /// </summary>
        internal static TorreTo MainService;
        /// <summary>
        /// Stays empty until SetUpShop fills it in, and that happens before any component is
        /// initialized.
        /// </summary>
        internal static string ProgramDataPath = "";

        private const int StartupEventId = 1000;
        private const int ShutdownEventId = 1001;

        private System.ComponentModel.IContainer components;

        public TorreTo() {
            InitializeComponent();
        }

        // Service control manager calls OnStart when service is starting up
        protected override void OnStart(string[] args) {
            MainService = this;
            // OnStart returns at once, and setup finishes later on the pool thread.
            System.Threading.ThreadPool.QueueUserWorkItem(SetUpShop);
        }

        // Service control manager calls OnStop when service is stopping
        protected override void OnStop() => CloseUpShop(true);

        /// <summary>
        /// The wait flag goes unchanged to every component's Stop.
        /// </summary>
        internal static void CloseUpShop(bool wait) {
            LogDebug($"CloseUpShop: Starting");
            DeviceRegistrar.Stop(wait);
            ConfigMonitor.Stop(wait);
            EventLogMonitor.Stop(wait);
            LogDebug($"CloseUpShop: Completed");
            LogInformation(ShutdownEventId, "Service shutdown completed.");
        }

        internal static void SetUpShop(object state) => SetUpShop();

        internal static void SetUpShop() {
            ResetLogFile();
            LogDebug($"SetUpShop: Starting");
            // Init the constants
            ProgramDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Example Agency",
                "Reporting Agent");
            if (!Directory.Exists(ProgramDataPath)) {
                Directory.CreateDirectory(ProgramDataPath);
                LogDebug($"SetUpShop: Created {ProgramDataPath}.");
            }
            // Initialize components for file system access
            ConfigMonitor.Initialize();
            // Every Initialize call finishes before any Start call runs.
            DeviceRegistrar.Initialize();
            EventLogMonitor.Initialize();
            // Start up components for file system access
            ConfigMonitor.Start();
            DeviceRegistrar.Start();
            EventLogMonitor.Start();
            LogDebug($"SetUpShop: Completed");
            LogInformation(StartupEventId, "Service initialization completed.");
        }

        protected override void Dispose(bool disposing) {

            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            this.ServiceName = "TorreTo";
        }
    }
}
