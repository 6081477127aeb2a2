using System;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;

namespace ModemLogger.Utility {
    /// <summary>
    /// The module's diagnostic (DM) serial port: finding it, sending the logging setup and the
    /// filter, and writing what it sends to the log file.
    /// </summary>
    static class Cmd {
        public enum State {
            STOP,
            RUN,
        }

        public delegate void DelegateComPortHandler(object sender, SerialDataReceivedEventArgs e);

        /// <summary>The DM interface of the module's USB device.</summary>
        private const string DmPortDeviceId = "VID_1199&PID_90E5&MI_00";
        private static readonly object sync = new object();
        private static SerialPort port;
        private static DelegateComPortHandler portHandler;

        /// <summary>
        /// The number of the module's DM port, taken from its "(COMn)" name; 0 when there is none.
        /// </summary>
        public static uint getComPort() {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE DeviceID LIKE '%" + DmPortDeviceId + "%'"))
            using (ManagementObjectCollection devices = searcher.Get()) {
                foreach (ManagementBaseObject device in devices) {
                    Match com = Regex.Match(device.GetPropertyValue("Name")?.ToString() ?? string.Empty, @"\(COM(\d+)\)");
                    if (com.Success && uint.TryParse(com.Groups[1].Value, out uint number)) {
                        return number;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Opens the port and keeps it open, raising handler for the data it receives; false when
        /// it cannot be opened.
        /// </summary>
        public static bool ComPortOpen(uint comPort, int baudRate, DelegateComPortHandler handler) {
            lock (sync) {
                ComPortClose();
                SerialPort serialPort = new SerialPort("COM" + comPort, baudRate, Parity.None, 8, StopBits.One);
                try {
                    serialPort.Open();
                } catch (Exception ex) {
                    WriteLog("Cannot open COM" + comPort + ": " + ex.Message);
                    return false;
                }
                portHandler = handler;
                serialPort.DataReceived += OnDataReceived;
                port = serialPort;
                return true;
            }
        }

        private static void OnDataReceived(object sender, SerialDataReceivedEventArgs e) {
            portHandler?.Invoke(sender, e);
        }

        /// <summary>
        /// Writes the bytes to the open port; with logSent the count sent is also logged.
        /// </summary>
        public static void SendToComPort(byte[] buffer, int offset, int count, bool logSent) {
            lock (sync) {
                port.Write(buffer, offset, count);
            }
            if (logSent) {
                WriteLog(string.Format("Sent {0} bytes to {1}", count, port.PortName));
            }
        }

        /// <summary>Closes the port; nothing happens when none is open.</summary>
        public static void ComPortClose() {
            lock (sync) {
                if (port == null) {
                    return;
                }
                port.DataReceived -= OnDataReceived;
                port.Close();
                port = null;
                portHandler = null;
            }
        }

        /// <summary>Stops the capture: the port is closed.</summary>
        public static void stopCmd() {
            ComPortClose();
        }

        /// <summary>
        /// The filter file's bytes to send. An empty path gives an empty filter, so logging starts
        /// without one; a file that cannot be read gives null.
        /// </summary>
        public static byte[] LoadConfigFile(string path) {
            if (string.IsNullOrEmpty(path)) {
                return new byte[0];
            }
            try {
                return File.ReadAllBytes(path);
            } catch (Exception ex) {
                WriteLog("Cannot load " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Appends the bytes to the file.</summary>
        public static void WriteFile(string path, byte[] buffer, int offset, int count) {
            using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) {
                stream.Write(buffer, offset, count);
            }
        }

        /// <summary>Appends a timestamped line to ModemLogger.log in the capture folder.</summary>
        public static void WriteLog(string text) {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalleTro", "OPPT", "Logs", "modem");
            lock (sync) {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "ModemLogger.log"), string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
        }
    }
}
