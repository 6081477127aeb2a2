/*
 * Keeps a single copy of the app running: at startup it takes the named mutex, and if another
 * process already owns it, it shows a message and exits with code 0.
 */
using System;
using System.Windows;

namespace ModemLogger {
    public partial class App : Application {
        private System.Threading.Mutex mutex;

        public App() {
            Startup += App_Startup;
        }

        private void App_Startup(object sender, StartupEventArgs e) {
            mutex = new System.Threading.Mutex(true, "ModemLogger", out bool createdNew);
            if (!createdNew) {
                MessageBox.Show("Modem Logger has been executed.", "System Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(0);
            }
        }
    }
}
