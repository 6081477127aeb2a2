/*
 * Runs a WPF window that records a modem's diagnostic output to a log file. On load it creates the
 * mobile broadband interface manager through COM and subscribes to interface arrival and removal
 * through InterfaceManagerEventsSink. It enables its controls only when a WMI query finds a
 * matching network adapter. Start picks a timestamped log path, and a worker thread then finds the
 * serial port, loads the chosen configuration bytes, opens the port and sends a setup command
 * followed by the configuration. Received bytes go to the log path until Stop, a worker error or
 * device removal ends the capture, and _state is the flag all of these paths read and set.
 */
using Microsoft.Win32;
using System;
using System.Deployment.Application;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Threading;
using System.IO.Ports;
using Microsoft.VisualBasic;
using System.Security.Cryptography;
using ModemLogger.Utility;
using System.Reflection;
using System.Runtime.InteropServices;
using MbnApi;
using CommandQ;
using ModemTools.Shared;

namespace ModemLogger {
    public partial class MainWindow : Window {
        /// <summary>
        /// Toggled by BtnStartStop_Click; the worker thread sets it back to STOP on failure, and
        /// ProcessOnInterfaceRemoval does the same.
        /// </summary>
        private Utility.Cmd.State _state = Utility.Cmd.State.STOP;
        /// <summary>
        /// Full path of the current log file, chosen on each Start and read by
        /// ComPortDataReceivedHandler for every chunk of received bytes.
        /// </summary>
        private string _logPath = string.Empty;
        /// <summary>
        /// Full path of the chosen configuration file; txtDmcPath shows only the file name, so code
        /// that needs the path reads this field.
        /// </summary>
        private string _dmcPath = string.Empty;
        /// <summary>
        /// Set by the constructor; Loaded then checks whether the file exists.
        /// </summary>
        private string DEFAULT_DMC_PATH = string.Empty;
        /// <summary>
        /// Default log folder under the roaming application data folder; Loaded creates it and
        /// shows it in txtLogFolder.
        /// </summary>
        private string DEFAULT_LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\JalleTro\\OPPT\\Logs\\modem";

        /// <summary>
        /// Rows of raw command bytes, each padded to eight bytes; only the leading bytes counted in
        /// SetupLoggingCommandCount at the same index are meant to be sent.
        /// </summary>
        private readonly byte[][] SetupLoggingCommand = new byte[][] {
            //bufSetupLoggingWithNV
            new byte[] { 0x60, 0x00, 0x12, 0x6A, 0x7E, 0x00, 0x00, 0x00 },
            //bufSetNVItemEncMode
            new byte[] { 0x1D, 0x1C, 0x3B, 0x7E, 0x00, 0x00, 0x00, 0x00 },
            //bufGetEncStatus
            new byte[] { 0x00, 0x78, 0xF0, 0x7E, 0x00, 0x00, 0x00, 0x00 },
            //bufGetSecurityPolicy
            new byte[] { 0x7C, 0x93, 0x49, 0x7E, 0x00, 0x00, 0x00, 0x00 },
            //bufSetSecurityPolicy
            new byte[] { 0x1C, 0x95, 0x2A, 0x7E, 0x00, 0x00, 0x00, 0x00 },
            //bufSetupLogging
            new byte[] { 0x0C, 0x14, 0x3A, 0x7E, 0x00, 0x00, 0x00, 0x00 },
            //bufLogSelection
            new byte[] { 0x63, 0xE5, 0xA1, 0x7E, 0x00, 0x00, 0x00, 0x00 },
            //bufDisableMetadataLogCmd
            new byte[] { 0x4B, 0x0F, 0x00, 0x00, 0xBB, 0x60, 0x7E, 0x00 },
            //bufDisableASCIILogCmd
            new byte[] { 0x4B, 0x09, 0x00, 0x00, 0x62, 0xB6, 0x7E, 0x00 },
            //DisableLogCmd
            new byte[] { 0x4B, 0x08, 0x00, 0x00, 0xBE, 0xEC, 0x7E, 0x00 },
            //EnableLogCmd
            new byte[] { 0x4B, 0x08, 0x01, 0x00, 0x66, 0xF5, 0x7E, 0x00 },
            //bufDisableLogCmd
            new byte[] { 0x4B, 0x04, 0x00, 0x00, 0x1D, 0x49, 0x7E, 0x00 },
            //bufSecureLogBuffer
            new byte[] { 0x4B, 0x04, 0x0F, 0x00, 0xD5, 0xCA, 0x7E, 0x00 },
            //bufReadComPort
            new byte[] { 0x60, 0x01, 0x9B, 0x7B, 0x7E, 0x00, 0x00, 0x00 },
        };
        /// <summary>
        /// Send lengths for SetupLoggingCommand, matched by index (14 rows, 14 counts); index 0
        /// gives 5, so the Start worker sends the first five bytes of row 0 and leaves out the
        /// three trailing zeros.
        /// </summary>
        private readonly byte[] SetupLoggingCommandCount = new byte[] {
            5,4,4,4,4,4,4,7,7,7,7,7,7,5
        };

        /// <summary>
        /// The sink holds only weak references to these delegates, so these fields are what keep
        /// them alive; without them the delegates could be garbage-collected and the events would
        /// be ignored without any error.
        /// </summary>
        private OnInterfaceArrivalHandler m_OnInterfaceArrivalEventDelegate;
        private OnInterfaceRemovalHandler m_OnInterfaceRemovalEventDelegate;
        private InterfaceManagerEventsSink m_InterfaceManagerEventsSink;
        /// <summary>
        /// Created on the first Loaded and null until then.
        /// </summary>
        private IMbnInterfaceManager m_MbnInterfaceManager;
        /// <summary>
        /// Set on Loaded from GetEM7590Interface; stays null when no matching adapter is found.
        /// </summary>
        private IMbnInterface m_MbnInterface;

        // user32.dll: provides a function to revert the current System Menu to default or acquire a handle to a duplicate of the window menu
        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        // user32.dll: provides a function to add a new item to the end of the System Menu or modifies it.
        [DllImport("user32.dll")]
        static extern bool InsertMenu(IntPtr hMenu, Int32 wPosition, Int32 wFlags, Int32 wIDNewItem, string lpNewItem);

        /// <summary>
        /// A new helper is built on each read; the handle is zero until the window has a native
        /// source, so system menu work has to run once the window is shown, as it does from Loaded.
        /// </summary>
        public IntPtr Handle {
            get { return new WindowInteropHelper(this).Handle; }
        }

        public const Int32 WM_SYSCOMMAND = 0x112;
        public const Int32 MF_BYPOSITION = 0x400;
        public const Int32 MF_SEPARATOR = 0x800;
        /// <summary>
        /// Command ID of the added About item; WndProc compares the WM_SYSCOMMAND wParam against
        /// it.
        /// </summary>
        public const Int32 _AboutSysMenuID = 1000;


        /// <summary>
        /// Returns the ClickOnce deployment version when the app is network-deployed; otherwise
        /// CurrentDeployment throws and the executing assembly's version is returned.
        /// </summary>
        private Version getRunningVersion() {
            try {
                return ApplicationDeployment.CurrentDeployment.CurrentVersion;
            } catch (Exception) {
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                return ver;
            }
        }
        /// <summary>
        /// Sets the starting UI state and then probes for the modem; every failure path leaves
        /// Start and both Browse buttons disabled, so no capture can begin without a device.
        /// </summary>
        public void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            Console.WriteLine("MainWindow_Loaded");
            lblStatus.Content = "Scanning";
            lblStatus.Foreground = Brushes.Blue;

            txtLogFolder.Text = DEFAULT_LOG_DIR;
            // CreateDirectory does nothing when the folder already exists, so repeated loads need
            // no check.
            Directory.CreateDirectory(DEFAULT_LOG_DIR);

            Console.WriteLine("DEFAULT_DMC_PATH = " + DEFAULT_DMC_PATH);
            // The default configuration is preselected only if the constructor's path exists;
            // otherwise the text box and _dmcPath are both cleared, and Start then builds a log
            // name with no configuration part.
            if (File.Exists(DEFAULT_DMC_PATH)) {
                txtDmcPath.Text = Path.GetFileName(DEFAULT_DMC_PATH);
                _dmcPath = DEFAULT_DMC_PATH;
            } else {
                txtDmcPath.Text = string.Empty;
                _dmcPath = string.Empty;
            }

            addAboutInSystemMenu();

            try {
                // The manager is created from its COM class ID; a missing or stopped broadband
                // service shows up as an exception in the catch below, and ParseExceptionCode
                // turns it into a message.
                if (m_MbnInterfaceManager == null) {
                    var type = System.Type.GetTypeFromCLSID(new Guid("BDFEE05B-4418-11DD-90ED-001C257CCFF1"));
                    m_MbnInterfaceManager = (MbnApi.MbnInterfaceManager)Activator.CreateInstance(type);
                }
                // Subscription happens even when the lookup below finds no device, so a later
                // arrival can still enable the controls through ProcessOnInterfaceArrival.
                RegisterForNotifications();

                if (m_MbnInterface == null) {
                    m_MbnInterface = GetEM7590Interface();
                }
                if (m_MbnInterface == null) {
                    Console.WriteLine("Get no m_MbnInterface.");
                    lblStatus.Content = "No EM8695 detected";
                    lblStatus.Foreground = Brushes.Gray;
                    btnStartStop.IsEnabled = false;
                    btnDmcBrowse.IsEnabled = false;
                    btnLogBrowse.IsEnabled = false;
                    return;
                } else {
                    lblStatus.Content = "EM8695 is detected";
                    lblStatus.Foreground = Brushes.Blue;
                    btnStartStop.IsEnabled = true;
                    btnDmcBrowse.IsEnabled = true;
                    btnLogBrowse.IsEnabled = true;
                }
            } catch (Exception ex) {
                Console.WriteLine(ParseExceptionCode(ex));
                lblStatus.Content = "No EM8695 detected";
                lblStatus.Foreground = Brushes.Gray;
                btnStartStop.IsEnabled = false;
                btnDmcBrowse.IsEnabled = false;
                btnLogBrowse.IsEnabled = false;
            }
        }

        /// <summary>
        /// Releases the serial port through Utility.Cmd when the window closes, whether or not a
        /// capture is running.
        /// </summary>
        public void MainWindow_Closing(object sender, EventArgs e) {
            Console.WriteLine("MainWindow_Closing");
            Utility.Cmd.ComPortClose();
        }

        /// <summary>
        /// Resolves DEFAULT_DMC_PATH. The first choice is lib\ModemLogger\filters\Default.cfg under
        /// the parent of the base directory, and the copy under the base directory itself is the
        /// fallback. The fallback is also used when the base directory is a drive root with no
        /// parent. For a base directory X\bin, X\lib\ModemLogger\filters\Default.cfg is tried
        /// first.
        /// </summary>
        public MainWindow() {
            InitializeComponent();

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            if (di.Parent == null) {
                DEFAULT_DMC_PATH = System.IO.Path.Combine(
                   new string[] { AppDomain.CurrentDomain.BaseDirectory, "lib", "ModemLogger", "filters", "Default.cfg" }
                );
            } else {
                string parentPath = di.Parent.FullName;
                DEFAULT_DMC_PATH = parentPath + "\\lib\\ModemLogger\\filters\\Default.cfg";
                if (!File.Exists(DEFAULT_DMC_PATH)) {
                    DEFAULT_DMC_PATH = System.IO.Path.Combine(
                        new string[] { AppDomain.CurrentDomain.BaseDirectory, "lib", "ModemLogger", "filters", "Default.cfg" }
                    );
                }
            }

            // Only handlers are attached here; device probing and system menu changes wait for
            // Loaded.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
        }
        /// <summary>
        /// Inserts a separator at menu position 5 and an About item at position 6, then hooks the
        /// window procedure so that WndProc receives the item's WM_SYSCOMMAND.
        /// </summary>
        private void addAboutInSystemMenu() {
            IntPtr systemMenuHandle = GetSystemMenu(Handle, false);
            InsertMenu(systemMenuHandle, 5, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty); // <-- Add a menu seperator
            InsertMenu(systemMenuHandle, 6, MF_BYPOSITION, _AboutSysMenuID, "About");
            HwndSource source = HwndSource.FromHwnd(Handle);
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Opens the About dialog modally when the About item is chosen. For every other message,
        /// handled stays false so normal processing goes on, and the return value is always zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == WM_SYSCOMMAND) {
                if (wParam.ToInt32() == _AboutSysMenuID) {
                    AboutDialog dialog = new AboutDialog();
                    dialog.ShowDialog();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Creates the sink only once; the sink calls Advise in its constructor, so the null check
        /// keeps a second subscription from being made. Failures, such as a manager that offers no
        /// connection point container, are only logged.
        /// </summary>
        private void RegisterForNotifications() {
            try {
                if (m_InterfaceManagerEventsSink == null) {
                    m_OnInterfaceArrivalEventDelegate = new OnInterfaceArrivalHandler(ProcessOnInterfaceArrival);
                    m_OnInterfaceRemovalEventDelegate = new OnInterfaceRemovalHandler(ProcessOnInterfaceRemoval);
                    m_InterfaceManagerEventsSink = new InterfaceManagerEventsSink(
                        m_OnInterfaceArrivalEventDelegate,
                        m_OnInterfaceRemovalEventDelegate,
                        GetMbnInterfaceManagerEventsConnectionPoint());
                }
            } catch (Exception ex) {
                Console.WriteLine(ParseExceptionCode(ex));
            }
        }

        /// <summary>
        /// Disposing the sink unadvises it, and clearing the field lets RegisterForNotifications
        /// build a fresh sink later.
        /// </summary>
        private void DeRegisterForNotifications() {
            try {
                if (m_InterfaceManagerEventsSink != null) {
                    m_InterfaceManagerEventsSink.Dispose();
                    m_InterfaceManagerEventsSink = null;
                }
            } catch (Exception ex) {
                Console.WriteLine(ParseExceptionCode(ex));
            }
        }
        /// <summary>
        /// The dialog opens in the folder of the current configuration when one is set; the text
        /// box receives only the file name while _dmcPath keeps the full path.
        /// </summary>
        private void BtnDmcBrowse_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Filter = "configuration files (*.cfg;*.sqf)|*.cfg;*.sqf|cfg files (*.cfg)|*.cfg|sqf files (*.sqf)|*.sqf";
            if (txtDmcPath.Text != string.Empty) {
                ofd.InitialDirectory = Path.GetDirectoryName(_dmcPath);
            } else {
                ofd.InitialDirectory = Environment.CurrentDirectory;
            }
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                txtDmcPath.Text = Path.GetFileName(ofd.FileName);
                _dmcPath = ofd.FileName;
            }
        }
        /// <summary>
        /// The chosen folder is stored only in txtLogFolder, which Start reads to build the log
        /// path.
        /// </summary>
        private void BtnLogBrowse_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (txtLogFolder.Text != string.Empty) {
                fbd.SelectedPath = txtLogFolder.Text;
            } else {
                fbd.SelectedPath = Environment.CurrentDirectory;
            }
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                txtLogFolder.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// The serial port raises this on a secondary thread, not the UI thread. It reads every
        /// byte buffered at that moment and passes them to Utility.Cmd.WriteFile with the current
        /// _logPath. Errors are only logged, and the handler then returns.
        /// </summary>
        private void ComPortDataReceivedHandler(object sender, SerialDataReceivedEventArgs e) {
            SerialPort _serialPort = (SerialPort)sender;
            try {
                byte[] Data = new byte[_serialPort.BytesToRead];
                _serialPort.Read(Data, 0, Data.Length);
                Utility.Cmd.WriteFile(_logPath, Data, 0, Data.Length);
            } catch (Exception error) {
                Console.WriteLine(error.Message ?? "");
                Console.WriteLine(error.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Toggles the capture. Start updates the UI at once and leaves device work to a worker
        /// thread, while Stop runs entirely on the UI thread.
        /// </summary>
        private void BtnStartStop_Click(object sender, RoutedEventArgs e) {
            if (_state == Utility.Cmd.State.STOP) {
                _state = Utility.Cmd.State.RUN;

                btnDmcBrowse.IsEnabled = false;
                btnLogBrowse.IsEnabled = false;
                btnStartStop.Content = "Stop";
                // The button stays disabled for five seconds after Start; the timer's first tick
                // re-enables it and stops the timer, so a quick second click cannot reach Stop
                // while setup is still under way.
                btnStartStop.IsEnabled = false;
                lblStatus.Content = "RECORDING";
                lblStatus.Foreground = Brushes.Blue;

                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(5);
                timer.Start();
                timer.Tick += (object ad, EventArgs x) => {
                    btnStartStop.IsEnabled = true;
                    timer.Stop();
                };

                // With configuration Default.cfg the file is mdmlog_Default_<yyyyMMddHHmmss>.qmdl
                // in the log folder; with no configuration the name part is left out and _dmcPath
                // is cleared.
                if (txtDmcPath.Text != string.Empty) {
                    var sourceFilename = Path.GetFileNameWithoutExtension(_dmcPath);
                    _logPath = txtLogFolder.Text + "\\mdmlog_" + sourceFilename + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".qmdl";
                } else {
                    _dmcPath = string.Empty;
                    _logPath = txtLogFolder.Text + "\\mdmlog_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".qmdl";
                }
                Console.WriteLine("_logPath = " + _logPath);

                // Port discovery and setup run here, off the UI thread. Control changes go back
                // through Dispatcher.BeginInvoke, while timer and _state are set directly from
                // this thread.
                new Thread(()=> {
                    try {
                        uint comPort = Utility.Cmd.getComPort();
                        Console.WriteLine(string.Format("comPort: {0}",comPort));
                        Utility.Cmd.WriteLog(string.Format("comPort: {0}", comPort));

                        // A port number of 0 means no diagnostic port was found; the controls are
                        // reset for a new Start and the thread ends.
                        if (comPort == 0) {
                            Dispatcher.BeginInvoke(
                                DispatcherPriority.Send, (Action)(() => {
                                    lblStatus.Content = "No DM Port detected.";
                                    lblStatus.Foreground = Brushes.Gray;
                                    btnDmcBrowse.IsEnabled = true;
                                    btnLogBrowse.IsEnabled = true;
                                    btnStartStop.Content = "Start";
                                    btnStartStop.IsEnabled = true;
                                })
                            );
                            timer.Stop();
                            _state = Cmd.State.STOP;
                            return;
                        } else {
                            // A null result from Cmd.LoadConfigFile aborts the start the same way
                            // a missing port does.
                            byte[] byteData = Cmd.LoadConfigFile(_dmcPath);
                            if (byteData == null) {
                                Dispatcher.BeginInvoke(
                                    DispatcherPriority.Send, (Action)(() => {
                                        lblStatus.Content = "Cannot load configuration file.";
                                        lblStatus.Foreground = Brushes.Gray;
                                        btnDmcBrowse.IsEnabled = true;
                                        btnLogBrowse.IsEnabled = true;
                                        btnStartStop.Content = "Start";
                                        btnStartStop.IsEnabled = true;
                                    })
                                );
                                timer.Stop();
                                _state = Cmd.State.STOP;
                                return;
                            }
                            //Ready to open ComPort
                            bool isComPortOpen = Utility.Cmd.ComPortOpen(comPort, 115200, new Utility.Cmd.DelegateComPortHandler(ComPortDataReceivedHandler));
                            // The port is opened at 115200 baud with ComPortDataReceivedHandler as
                            // its data handler; a failed open resets the controls and ends the
                            // thread.
                            if (!isComPortOpen) {
                                Dispatcher.BeginInvoke(
                                    DispatcherPriority.Send, (Action)(() => {
                                        lblStatus.Content = "Cannot load configuration file.";
                                        lblStatus.Foreground = Brushes.Gray;
                                        btnDmcBrowse.IsEnabled = true;
                                        btnLogBrowse.IsEnabled = true;
                                        btnStartStop.Content = "Start";
                                        btnStartStop.IsEnabled = true;
                                    })
                                );
                                timer.Stop();
                                _state = Cmd.State.STOP;
                                return;
                            }
                            // Sends the first SetupLoggingCommandCount[0] (5) bytes of setup row 0
                            // and then the whole configuration contents; the two calls also differ
                            // in their final flag.
                            Utility.Cmd.SendToComPort(SetupLoggingCommand[0], 0, SetupLoggingCommandCount[0], false);
                            Utility.Cmd.SendToComPort(byteData, 0, byteData.Length, true);
                        }
                    } catch(Exception error) {
                        // Errors from the worker are written to the console, and the capture
                        // stops as the Stop button stops it.
                        Console.WriteLine(error.Message);
                        Console.WriteLine(error.StackTrace);
                        Dispatcher.BeginInvoke(
                            DispatcherPriority.Send, (Action)(() => {
                                // The state check stops this from turning an already stopped
                                // capture into a new Start, because the click handler flips
                                // whichever state it finds.
                                if (_state == Utility.Cmd.State.RUN) {
                                    BtnStartStop_Click(null, null);
                                }
                            })
                        );
                    }
                }).Start();
            } else if (_state == Utility.Cmd.State.RUN) {
                // Resets the controls for the next Start; unlike Start, this branch does not
                // disable the button.
                _state = Utility.Cmd.State.STOP;
                btnDmcBrowse.IsEnabled = true;
                btnLogBrowse.IsEnabled = true;
                btnStartStop.Content = "Start";
                lblStatus.Content = "STOPPED";
                lblStatus.Foreground = Brushes.Blue;

                Utility.Cmd.ComPortClose();
            }
        }

        /// <summary>
        /// Returns the first broadband interface whose adapter passes the WMI filter, or null when
        /// none match or a query throws. The query runs once per interface against MSFT_NetAdapter
        /// in root\StandardCimv2. It requires a nonzero media connect state, a PnP device ID
        /// containing the fixed device pattern, and an InterfaceGuid equal to the interface ID.
        /// </summary>
        private MbnApi.IMbnInterface GetEM7590Interface() {
            try {
                IMbnInterface mbnInterface;

                var interfaces = m_MbnInterfaceManager.GetInterfaces();
                foreach (MbnApi.IMbnInterface i in interfaces) {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT InterfaceDescription FROM MSFT_NetAdapter WHERE MediaConnectState != 0 AND PnPDeviceID LIKE '%VID_1199&PID_90E5%' AND InterfaceGuid = '" + EscapeWql(i.InterfaceID) + "'"))
                    using (ManagementObjectCollection adapters = searcher.Get()) {
                        if (adapters.Count > 0) {
                            mbnInterface = i;
                            return mbnInterface;
                        }
                    }
                }
            } catch (Exception error) {
                Console.WriteLine(error.Message);
                Console.WriteLine(error.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Escapes a value for a single-quoted WQL string. Backslashes are doubled first, so the
        /// backslash added before each quote is not doubled again; for example a'b\c becomes
        /// a\'b\\c. Null is returned as null.
        /// </summary>
        private static string EscapeWql(string value) {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        
        /// <summary>
        /// Looks up the connection point for IMbnInterfaceManagerEvents on the manager, which must
        /// already exist; the sink then calls Advise on the returned point.
        /// </summary>
        private IConnectionPoint GetMbnInterfaceManagerEventsConnectionPoint() {
            var connectionPointContainer = m_MbnInterfaceManager as IConnectionPointContainer;
            Guid sinkID = typeof(IMbnInterfaceManagerEvents).GUID;

            IConnectionPoint connectionPoint;
            connectionPointContainer.FindConnectionPoint(ref sinkID, out connectionPoint);
            return connectionPoint;
        }
        
        /// <summary>
        /// Called through the sink when an interface arrives. It repeats the WMI filter of
        /// GetEM7590Interface for the new interface and enables or disables the controls depending
        /// on whether any adapter matched. Control updates are posted with Dispatcher.BeginInvoke
        /// at Send priority rather than made directly, so this works from whatever thread the event
        /// arrives on.
        /// </summary>
        private void ProcessOnInterfaceArrival(IMbnInterface newInterface) {
            Console.WriteLine("ProcessOnInterfaceArrival");
            Console.WriteLine("InterfaceID: " + newInterface.InterfaceID);

            Dispatcher.BeginInvoke(
                DispatcherPriority.Send, (Action)(() => {
                    lblStatus.Content = "Scanning";
                    lblStatus.Foreground = Brushes.Blue;
                })
            );

            int adapters;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT InterfaceDescription FROM MSFT_NetAdapter WHERE MediaConnectState != 0 AND PnPDeviceID LIKE '%VID_1199&PID_90E5%' AND InterfaceGuid = '" + EscapeWql(newInterface.InterfaceID) + "'"))
            using (ManagementObjectCollection found = searcher.Get()) {
                adapters = found.Count;
            }
            if (adapters > 0) {
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Send, (Action)(() => {
                        lblStatus.Content = "EM8695 is detected";
                        lblStatus.Foreground = Brushes.Blue;
                        btnStartStop.IsEnabled = true;
                        btnDmcBrowse.IsEnabled = true;
                        btnLogBrowse.IsEnabled = true;
                    })
                );
            } else {
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Send, (Action)(() => {
                        lblStatus.Content = "No EM8695 detected";
                        lblStatus.Foreground = Brushes.Gray;
                        btnStartStop.IsEnabled = false;
                        btnDmcBrowse.IsEnabled = false;
                        btnLogBrowse.IsEnabled = false;
                    })
                );
            }
        }

        /// <summary>
        /// Stops a running capture through Cmd.stopCmd and resets _state before the controls are
        /// disabled and the button label goes back to Start.
        /// </summary>
        private void ProcessOnInterfaceRemoval(IMbnInterface oldInterface) {
            Console.WriteLine("ProcessOnInterfaceRemoval");
            if (_state == Utility.Cmd.State.RUN) {
                Utility.Cmd.stopCmd();
                _state = Utility.Cmd.State.STOP;
            }

            Dispatcher.BeginInvoke(
                DispatcherPriority.Send, (Action)(() => {
                    lblStatus.Content = "No EM8695 detected";
                    lblStatus.Foreground = Brushes.Gray;
                    btnStartStop.IsEnabled = false;
                    btnStartStop.Content = "Start";
                    btnDmcBrowse.IsEnabled = false;
                    btnLogBrowse.IsEnabled = false;
                })
            );
        }

        /// <summary>
        /// Maps an exception's HResult to a readable console message. Known broadband and COM codes
        /// get fixed text, and any other code falls to the default case, which appends the full
        /// exception text; for example an HResult of 0x80040154 gives the class-not-registered
        /// message.
        /// </summary>
        string ParseExceptionCode(Exception error) {
            string s = "";
            const int MBN_SERVICE_NOT_ACTIVATED_ERROR = unchecked((int)0x80070426);
            const int MBN_ERROR_SYSTEM_NOT_READY = unchecked((int)0x80070015);
            const int MBN_ERROR_NO_DEVICE_SUPPORT = unchecked((int)0x80070037);
            const int MBN_ERROR_NO_DEVICE_CONNECTED = unchecked((int)0x80070490);
            const int MBN_ERROR_PROFILE_NOT_FOUND = unchecked((int)0x800704B6);
            const int CLASS_NOT_REGISTERED = unchecked((int)0x80040154);
            switch (error.HResult) {
                case MBN_SERVICE_NOT_ACTIVATED_ERROR:
                    s += "\"The service has not been started\", error code: 0x80070426";
                    s += "\nPlease start the wwansvc before continuing with sample.";
                    break;
                case MBN_ERROR_SYSTEM_NOT_READY:
                    // The device is not ready to accept the request yet.
                    s += "\"The device is not ready\", error code: 0x80070015";
                    break;
                case MBN_ERROR_NO_DEVICE_SUPPORT:
                    // The mobile broadband device is no longer available.
                    s += " \"The specified mobile broadband device is no longer available\", error code: 0x80070037";
                    break;
                case MBN_ERROR_NO_DEVICE_CONNECTED:
                    // The mobile broadband interface or subscriber is not present.
                    s += "\"The given mobile broadband interface or subscriber ID is not present\", error code: 0x80070490";
                    s += "\nPlease plug in required mobile broadband device before continuing with sample.";
                    break;
                case MBN_ERROR_PROFILE_NOT_FOUND:
                    // The network connection profile is corrupted.
                    s += "\"The network connection profile is corrupted\", error code: 0x800704b6";
                    break;
                case CLASS_NOT_REGISTERED:
                    // The API class is not registered on this system.
                    s += "\"Class not registered, this might be because of WwanSvc is not supported on particular SKU\", error code: 0x80040154";
                    break;
                default:
                    s += "Unexpected exception occured: " + error.ToString();
                    break;
            }

            return s;
        }

        /// <summary>
        /// Switches between a compact window 230 units high, with the filter and log rows collapsed
        /// to zero height, and a window 390 units high in which both rows share the space as star
        /// sizes. It then recentres the window in the work area; a work area 1920 wide starting at
        /// 0 and a window 400 wide give Left = (1920 - 400) / 2 + 0 = 760.
        /// </summary>
        private void ChkAdvanced_Click(object sender, RoutedEventArgs e) {
            double ActualWidth;
            double ActualHeight;

            if (chkAdvanced.IsChecked == true) {
                this.Height = 390;
                var converter = new GridLengthConverter();
                rowFilter.Height = (GridLength)converter.ConvertFromString("*");
                rowLog.Height = (GridLength)converter.ConvertFromString("*");
            } else {
                this.Height = 230;
                var converter = new GridLengthConverter();
                rowFilter.Height = (GridLength)converter.ConvertFromString("0");
                rowLog.Height = (GridLength)converter.ConvertFromString("0");
            }
            ActualWidth = this.ActualWidth;
            ActualHeight = this.ActualHeight;
            this.Left = (SystemParameters.WorkArea.Width - ActualWidth) / 2 + SystemParameters.WorkArea.Left;
            this.Top = (SystemParameters.WorkArea.Height - ActualHeight) / 2 + SystemParameters.WorkArea.Top;
        }
    }
}
