/*
 * Starts and stops system trace capture by running logman.exe and netsh.exe as child processes,
 * echoing each command line and its output into a text box. One button walks _state through a
 * cycle. STOPPED moves to RUNNING while the start batch runs on a background thread, then to
 * EXECUTING when it ends. EXECUTING moves to STOPPING while the stop batch runs, then back to
 * STOPPED. CommandCompleted makes the second step of each pair, always on the UI thread.
 * executeCmd blocks its caller until its process exits, so the commands in a batch run strictly in
 * order. The window also adds an About item to its system menu, and installs a resolver that loads
 * listed DLLs from a lib folder next to the application folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.IO;
using System.Reflection;
using System.Deployment.Application;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows.Markup;
using ModemTools.Shared;

namespace WinLogger
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region fields
        /// <summary>
        /// The resolve handler only loads assemblies whose simple name plus ".dll" is in this list.
        /// For any other failed lookup it returns null.
        /// </summary>
        private static string[] LOAD_ASSEMBLIES = { "FontAwesome.WPF.dll" };
        #endregion

        #region properties
        /// <summary>
        /// Creates a new interop helper on each access. The value is zero until the native window
        /// exists, which is why the system-menu work waits for Loaded.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;
        #endregion

        #region dll imports

        /// <summary>
        /// Called with bRevert false, this returns the window's own copy of the system menu, so
        /// items can be inserted into it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, Int32 wPosition, Int32 wFlags, Int32 wIDNewItem, string lpNewItem);

        /// <summary>
        /// This is the message a system menu choice sends. Its wParam carries the chosen item's ID,
        /// which WndProc compares with _AboutSysMenuID.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x112;
        /// <summary>
        /// MF_SEPARATOR inserts a divider line. MF_BYPOSITION makes InsertMenu treat its position
        /// argument as a zero-based index rather than an item ID.
        /// </summary>
        public const int MF_SEPARATOR = 0x800;
        public const int MF_BYPOSITION = 0x400;
        /// <summary>
        /// This ID is given to the About item and matched again in WndProc, so both places must use
        /// the same value.
        /// </summary>
        public const int _AboutSysMenuID = 1000;
        #endregion

        #region private
        /// <summary>
        /// A ClickOnce-deployed app gets its deployment version here. Otherwise CurrentDeployment
        /// throws, and the catch falls back to the executing assembly's version.
        /// </summary>
        private Version getRunningVersion()
        {
            try
            {
                return ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            catch (Exception)
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// The click handler and CommandCompleted both read and write this field, and both do so on
        /// the UI thread. It starts at STOPPED, so the first click begins tracing.
        /// </summary>
        private WinLogger.Utility.Cmd.State _state = WinLogger.Utility.Cmd.State.STOPPED;

        /// <summary>
        /// Both .etl files are written to this folder under the user's roaming AppData. The start
        /// branch creates it on demand.
        /// </summary>
        private String _logDir = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\JalleTro\\OPPT\\Logs\\sys";
        private String _logPath = string.Empty;
        #endregion

        #region constructor
        public MainWindow()
        {
            // This must run before InitializeComponent, so that any listed assembly the XAML
            // references can already be resolved while the XAML loads.
            initializeAssembly();
            InitializeComponent();
            // The system menu needs a native window handle, so that step is put off until the
            // window has loaded.
            Loaded += MainWindow_Loaded;
        }
        #endregion

        #region public
        public void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            addAboutInSystemMenu();
        }

        /// <summary>
        /// Each call subscribes a further handler to the app domain's AssemblyResolve event. The
        /// handler only acts on names in LOAD_ASSEMBLIES.
        /// </summary>
        public static void initializeAssembly()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // The requested name is cut at its first comma. For example, "FontAwesome.WPF,
                // Culture=neutral, PublicKeyToken=null" gives "FontAwesome.WPF", then
                // "FontAwesome.WPF.dll", which matches the list.
                String resourceName = args.Name.Contains(',') ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name;
                resourceName = resourceName + ".dll";

                // Returning null lets the runtime carry on with its normal failure path for names
                // that are not listed.
                if (!LOAD_ASSEMBLIES.Contains(resourceName))
                {
                    return null;
                }

                DirectoryInfo curDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // For example, a base directory of C:\App\bin\ has the parent C:\App, so the DLL
                // is looked for at C:\App\lib\WinLogger\FontAwesome.WPF.dll.
                String filePath = System.IO.Path.Combine(curDir.Parent.FullName + "\\lib\\WinLogger", resourceName);
                try
                {
                    // LoadFile loads from this exact path. A missing or unreadable file is caught
                    // and null is returned, so the original load failure surfaces.
                    return Assembly.LoadFile(filePath);
                }
                catch (Exception)
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// Both items are placed by index, so the separator becomes the sixth entry and About the
        /// seventh, wherever the existing items fall. The hook is added afterwards so that WndProc
        /// sees the WM_SYSCOMMAND the new item sends.
        /// </summary>
        private void addAboutInSystemMenu()
        {

            IntPtr systemMenuHandle = GetSystemMenu(Handle, false);

            // add a seperator
            InsertMenu(systemMenuHandle, 5, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);

            InsertMenu(systemMenuHandle, 6, MF_BYPOSITION, _AboutSysMenuID, "About");


            var src = HwndSource.FromHwnd(this.Handle);
            src.AddHook(WndProc);
        }

        /// <summary>
        /// When About is chosen, ShowDialog blocks until the dialog closes, and handled is set so
        /// WPF does no further processing. Every other message returns zero with handled untouched,
        /// so default handling continues.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((msg == WM_SYSCOMMAND) && (wParam.ToInt32() == _AboutSysMenuID))
            {
                AboutDialog about = new AboutDialog();
                about.ShowDialog();
                handled = true;
            }

            return IntPtr.Zero;
        }


        /// <summary>
        /// A click starts tracing in STOPPED and stops it in EXECUTING. In RUNNING and STOPPING the
        /// button is disabled, and a click in those states would match neither branch and do
        /// nothing.
        /// </summary>
        private void BtnStartStop_Click(object sender, RoutedEventArgs e)
        {
            // This pause follows each of the 53 logman calls, giving 53 × 200 ms = 10.6 s of
            // waiting before netsh starts, on top of process run time.
            int sleepms = 200;

            if (_state == WinLogger.Utility.Cmd.State.STOPPED)
            {
                // The state changes and the button is disabled before the worker thread starts, so
                // a second click cannot launch another batch.
                _state = WinLogger.Utility.Cmd.State.RUNNING;

                this.btnStartStop.Content = "Running...";
                this.btnStartStop.IsEnabled = false;
                this.txtResult.Text = string.Empty;
                this.spinLoading.Visibility = Visibility.Visible;

                if (!Directory.Exists(_logDir))
                {
                    Directory.CreateDirectory(_logDir);
                }

                // Both names carry a local yyyyMMddHHmmss stamp; a start at 14:05:09 gives names
                // ending in 140509.etl. The two DateTime.Now calls can land on either side of a
                // second boundary, so the stamps may differ by one.
                String logmanPath = Path.Combine(_logDir, "wwan_trace_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".etl");
                String netshPath = Path.Combine(_logDir, "netracelog_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".etl");

                // Every executeCmd call blocks until its process exits. Running the batch on this
                // thread keeps the window responsive, and output reaches the text box through the
                // dispatcher.
                Thread th = new Thread(() =>
                {
                    // This creates the WWAN_TRACE session that the later updates modify, so it has
                    // to come first. -ets applies it to a live session at once. -mode Circular
                    // with -max 4096 caps the file size by overwriting the oldest events.
                    executeCmd("logman.exe", "create trace \"WWAN_TRACE\" -ow -o \"" + logmanPath + "\" -p \"Microsoft-Windows-WWAN-SVC-EVENTS\" 0xffffffffffffffff 0xff -nb 16 16 -bs 1024 -mode Circular -f bincirc -max 4096 -ets");
                    Thread.Sleep(sleepms);
                    // Each update adds one provider to the same session, with every keyword bit
                    // set (0xffffffffffffffff) and level 0xff. The calls differ only in the
                    // provider name or GUID.
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-WWAN-NDISUIO-EVENTS\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-WWAN-MM-EVENTS\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-WWAN-UI-EVENTS\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {D75AEDBE-CFCD-42B9-94AB-F47B224245DD} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {B10D03B8-E1F6-47F5-AFC2-0FA0779B8188} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {3A07E1BA-3A6B-49BF-8056-C105B54DD7FB} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {D086235D-48B9-4E49-ADED-5304BF8F636D} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {C5AA495B-8432-4DE5-9D7C-8AFC7D3B522A} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-wmbclass\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-Wmbclass-Opn\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {988CE33B-DDE5-44EB-9816-EE156B443FF1} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {B10D03B8-E1F6-47F5-AFC2-0FA0779B8188} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {BC6C9364-FC67-42C5-ACF7-ABED3B12ECC6} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {0CBB6922-F6B6-4ACA-8BF0-81624B491364} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {D58C1268-B309-11D1-969E-0000F875A532} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {DD7A21E6-A651-46D4-B7C2-66543067B869} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {C100BECE-D33A-4A4B-BF23-BBEF4663D017} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {12d25187-6c0d-4783-ad3a-84caa135acfd} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {28E25B07-C47F-473D-8B24-2E171CCA808A} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {2AABD03B-F48B-419A-B4CE-7A14403F4A46} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {2E2BBB16-0C36-4b9b-A567-40924A199FD5} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {3CB40AAA-1145-4FB8-B27B-7E30F0454316} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {78168022-ECA5-41E8-9E17-E8C7FD77AAE1} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {7839BB2A-2EA3-4ECA-A00F-B558BA678BEC} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {96F4A050-7E31-453C-88BE-9634F4E02139} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {B3EEE223-D0A9-40CD-ADFC-50F1888138AB} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {FA773482-F6ED-4895-8A7D-4F5850678E59} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {fcbb06bb-6a2a-46e3-abaa-246cb4e508b2} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {2c929297-cd5c-4187-b508-51a2754a95a3} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {58e75f6b-24ee-4e59-8772-6c9a543e6cc5} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {4ee869fa-9954-4b90-9a62-308c74f99d32} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {eb004a05-9b1a-11d4-9123-0050047759bc} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {e53c6823-7bb8-44bb-90dc-3f86090d48a6} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {2f07e2ee-15db-40f1-90ef-9d7ba282188a} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {54EF0565-8114-4906-AACB-E6D70899ADC3} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {4d5e90b3-ec84-480b-9616-a40f5ef9cfb3} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {D59ECDFB-4A73-4A02-9A72-2A201A80D238} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {538F38B5-23E0-4173-99DD-81255F680DDC} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {082F46B6-01F6-4511-9044-D83675F46637} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {402995FB-1725-4643-86DB-7D1C40C0E4D2} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-USB-USBPORT\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-USB-USBHUB\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-USB-USBXHCI\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-USB-UCX\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-USB-USBHUB3\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {6E6CC2C5-8110-490E-9905-9F2ED700E455} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {6FB6E467-9ED4-4B73-8C22-70B97E22C7D9} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {9F7711DD-29AD-C1EE-1B1B-B52A0118A54C} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-Kernel-PnP\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-Kernel-Power\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p \"Microsoft-Windows-DriverFrameworks-KernelMode\" 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);
                    executeCmd("logman.exe", "update trace \"WWAN_TRACE\" -p {544D4C9D-942C-46D5-BF50-DF5CD9524A50} 0xffffffffffffffff 0xff -ets");
                    Thread.Sleep(sleepms);

                    // This runs only after every logman update has returned. It writes a separate
                    // capture to netshPath, independent of the logman file.
                    executeCmd("netsh.exe", "trace start scenario=mbn,wwan_dbg,wwan_wpp,wireless_dbg capture=yes persistent=yes traceFile=\"" + netshPath + "\"");
                    // This is reached once netsh returns, whatever the exit codes, because
                    // executeCmd does not inspect them.
                    CommandCompleted();
                });

                th.Start();
            }
            else if (_state == WinLogger.Utility.Cmd.State.EXECUTING)
            {
                // The button stays disabled during STOPPING, so the stop batch cannot be started
                // twice.
                _state = WinLogger.Utility.Cmd.State.STOPPING;

                this.btnStartStop.Content = "Stopping...";
                this.btnStartStop.IsEnabled = false;
                this.spinLoading.Visibility = Visibility.Visible;
              
                Thread th = new Thread(() =>
                {
                    // The logman session is stopped first, then the netsh capture. Each call
                    // blocks, so CommandCompleted runs only after both processes have exited.
                    executeCmd("logman.exe", "stop \"WWAN_TRACE\" -ets");
                    executeCmd("netsh.exe", "trace stop");
   
                    CommandCompleted();
                });

                th.Start();
            }
        }

        /// <summary>
        /// Worker threads call this. The state check and the UI changes run inside the dispatched
        /// action, at Send priority, so _state is only touched on the UI thread. RUNNING moves to
        /// EXECUTING and shows STOP, STOPPING moves to STOPPED and shows START, and any other state
        /// is left unchanged.
        /// </summary>
        public void CommandCompleted()
        {
            Console.WriteLine("CommandCompleted");
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                if (_state == WinLogger.Utility.Cmd.State.RUNNING)
                {
                    _state = WinLogger.Utility.Cmd.State.EXECUTING;

                    this.btnStartStop.Content = "STOP";
                    this.btnStartStop.IsEnabled = true;
                    this.spinLoading.Visibility = Visibility.Hidden;
                }
                else if (_state == WinLogger.Utility.Cmd.State.STOPPING)
                {
                    _state = WinLogger.Utility.Cmd.State.STOPPED;

                    this.btnStartStop.Content = "START";
                    this.btnStartStop.IsEnabled = true;
                    this.spinLoading.Visibility = Visibility.Hidden;
                }
            }));
        }

        /// <summary>
        /// Runs one process on a thread-pool task and blocks the caller on Result until the process
        /// exits. Every non-empty line from standard output and standard error is collected into
        /// the returned list. Calling it on the UI thread would freeze the window for the length of
        /// the process.
        /// </summary>
        public List<string> executeCmd(string cmd, string param)
        {
            List<string> retStr = new List<string>();
            Process proc = new Process();
            
            // The echo is queued before the process starts, so it appears in the text box ahead of
            // that command's output lines.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                this.txtResult.AppendText(System.Environment.NewLine);
                this.txtResult.AppendText(cmd + " " + param + System.Environment.NewLine);
                txtResult.ScrollToEnd();
            }));

            return Task<List<string>>.Run(() =>
            {
                proc.StartInfo.FileName = cmd;
                proc.StartInfo.Arguments = param;

                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                // UseShellExecute must be false for stream redirection to work. CreateNoWindow
                // keeps a console window from appearing for each command.
                proc.StartInfo.RedirectStandardError = true;

                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.UseShellExecute = false;

                proc.ErrorDataReceived += (se, ar) =>
                {
                    String data = ar.Data;

                    // At end of stream the event arrives with null Data, and empty lines also come
                    // through; this check skips both.
                    if (!String.IsNullOrEmpty(data) && (data.CompareTo(Environment.NewLine) != 0))
                    {
                        // Both handlers can run at the same time on thread-pool threads, so they
                        // add to this one list under its lock; line order between the two streams
                        // is not guaranteed.
                        lock (retStr) retStr.Add(data);

                        // The handler runs off the UI thread, so the text box is updated through
                        // the dispatcher rather than directly.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                        {
                            this.txtResult.AppendText(data + System.Environment.NewLine);
                            txtResult.ScrollToEnd();
                        }));
                    }
                };

                proc.OutputDataReceived += (se, ar) =>
                {
                    String data = ar.Data;

                    // This filters the same cases as the error handler, and output lines share the
                    // same list and lock.
                    if (!String.IsNullOrEmpty(data) && (data.CompareTo(Environment.NewLine) != 0))
                    {
                        lock (retStr) retStr.Add(data);

                        this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                        {
                            this.txtResult.AppendText(data + System.Environment.NewLine);
                            txtResult.ScrollToEnd();
                        }));
                    }
                };

                proc.Start();

                // Asynchronous reading can only begin after Start. Reading both streams together
                // stops the child from stalling on a full pipe buffer.
                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();

                // Waiting without a timeout also waits for the redirected asynchronous streams to
                // finish, so retStr is complete when returned. Close then releases the process
                // resources.
                proc.WaitForExit();
                proc.Close();

                return retStr;
            }).Result;
        }
        #endregion
    }
}
